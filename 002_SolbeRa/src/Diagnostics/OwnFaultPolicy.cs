using System;

namespace SolbeRa.Diagnostics;

/// <summary>
/// Which UI-thread faults are the bridge's own: those thrown through the bridge's code, and those
/// naming the panel's web view after it was disposed. UiThreadGuard swallows only these.
/// </summary>
internal static class OwnFaultPolicy
{
    private const int ChainDepth = 8;

    internal static bool IsOurs(Exception exception)
    {
        var e = exception;
        for (var i = 0; e != null && i < ChainDepth; i++, e = e.InnerException)
        {
            if (e.TargetSite?.DeclaringType?.Assembly == typeof(OwnFaultPolicy).Assembly) return true;
            if ((e.StackTrace ?? "").Contains("SolbeRa.", StringComparison.Ordinal)) return true;
        }
        return NamesOurDisposedWebView(exception, ChainDepth);
    }

    /// <summary>
    /// True when one of the first <paramref name="depth"/> exceptions of the chain says a WebView2
    /// was used after it was disposed.
    /// </summary>
    internal static bool NamesOurDisposedWebView(Exception exception, int depth)
    {
        var e = exception;
        for (var i = 0; e != null && i < depth; i++, e = e.InnerException)
        {
            var text = (e as ObjectDisposedException)?.ObjectName + " " + e.Message;
            if (text.Contains("WebView2", StringComparison.OrdinalIgnoreCase)
                && (e is ObjectDisposedException || text.Contains("disposed", StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }
}
