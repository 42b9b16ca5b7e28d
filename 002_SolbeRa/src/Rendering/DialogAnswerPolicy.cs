namespace SolbeRa.Rendering;

/// <summary>One dialog that showed while the bridge's code ran, and what became of it.</summary>
internal sealed class RevitDialogReport
{
    internal string DialogId { get; set; } = "";
    internal string Kind { get; set; } = "";
    internal string Message { get; set; } = "";
    internal string Transaction { get; set; } = "";
    internal string Disposition { get; set; } = "";

    /// <summary>One line of key=value fields; the message is cut to 200 characters.</summary>
    internal string ToLogLine()
    {
        var message = (Message ?? "").Replace('\r', ' ').Replace('\n', ' ');
        if (message.Length > 200) message = message.Substring(0, 200) + "…";
        return "dialog id=" + DialogId + " kind=" + Kind + " disposition=" + Disposition
               + " tx=" + Transaction + " message=" + message;
    }
}

/// <summary>
/// How an owned scope answers a dialog nobody listed: with the mildest button it has, tried in
/// order, and only when auto-dismiss is switched on.
/// </summary>
internal static class DialogAnswerPolicy
{
    internal enum DialogKind { Other, TaskDialog, MessageBox }

    private static readonly string[] Mildest = { "Cancel", "Close", "No", "Ok" };

    /// <summary>"1", "true", "yes" or "on", in any case, switch auto-dismiss on.</summary>
    internal static bool AutoDismissEnabled(string? setting)
    {
        var value = (setting ?? "").Trim().ToLowerInvariant();
        return value is "1" or "true" or "yes" or "on";
    }

    internal static IEnumerable<string> CandidateNames(DialogKind kind) => Mildest;

    /// <summary>Win32 dialog result codes; 0 for a name without one.</summary>
    internal static int Win32Code(string name) => name switch
    {
        "Ok" => 1,
        "Cancel" => 2,
        "No" => 7,
        "Close" => 8,
        _ => 0,
    };

    internal static string Dismissed(string buttonName) => "auto-dismissed-" + buttonName.ToLowerInvariant();
}
