namespace SolbeRa.Execution;

/// <summary>
/// What ExecDialogGuard does with the failures of an ending transaction. Only a named transaction
/// inside a guard is ours: its warnings are deleted, and its errors roll it back.
/// </summary>
internal static class AgentFailurePolicy
{
    private const int MaxTexts = 20;
    private const int MaxTextLength = 300;

    /// <summary>
    /// Revit's own internal transactions carry no name; the code's transactions are named by it.
    /// </summary>
    internal static bool IsOwnedByName(string? transactionName) => !string.IsNullOrWhiteSpace(transactionName);

    internal static AgentFailureAction Decide(bool inGuardScope, bool ownedTransaction, int errorCount)
    {
        if (!inGuardScope || !ownedTransaction) return AgentFailureAction.NotOurs;
        return errorCount > 0 ? AgentFailureAction.RollBack : AgentFailureAction.Continue;
    }

    /// <summary>Keeps at most 20 texts of at most 300 characters each, so one run cannot flood the log.</summary>
    internal static void AddText(List<string> list, string text)
    {
        if (string.IsNullOrEmpty(text) || list.Count >= MaxTexts) return;
        list.Add(text.Length > MaxTextLength ? text.Substring(0, MaxTextLength) + "…" : text);
    }

    internal static string Summary(string? transactionName, AgentFailureAction action, bool inGuardScope,
        List<string> deletedWarnings, List<string> undeletableWarnings, List<string> errors, bool handlingSet, long elapsedMs)
    {
        return "tx=" + (transactionName ?? "") + " action=" + action + " scope=" + inGuardScope
               + " warnings_deleted=" + deletedWarnings.Count + " warnings_kept=" + undeletableWarnings.Count
               + " errors=" + errors.Count + " handling_options=" + (handlingSet ? "set" : "failed")
               + " elapsed_ms=" + elapsedMs
               + (errors.Count > 0 ? " first_error=" + errors[0] : "");
    }
}
