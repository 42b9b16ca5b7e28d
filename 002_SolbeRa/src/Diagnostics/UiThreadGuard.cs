/*
 * Attaches one handler to a WPF dispatcher's UnhandledException event and sorts each exception
 * through OwnFaultPolicy. Exceptions not classed as ours are logged as warnings and left
 * unhandled. Ours are counted. Up to the session cap, each one is logged as fatal and marked
 * handled, and if it names a disposed WebView, the OnDisposedWebView callback is raised. Past the
 * cap, they are left unhandled after a single announcement.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace SolbeRa.Diagnostics;

/// <summary>
/// Пояс UI-потока: ставится один раз на UnhandledException диспетчера главного окна и гасит
/// только свой отказ (OwnFaultPolicy); чужой лишь записывается и идёт дальше.
/// </summary>
internal static class UiThreadGuard
{
    /// <summary>Потолок погашений за сессию: дальше свои отказы не гасятся.</summary>
    internal const int MaxSwallowedPerSession = 50;

    /// <summary>
    /// Counts every own fault, including those past the cap, and nothing in this class resets it.
    /// </summary>
    private static int _swallowed;
    private static bool _capAnnounced;
    private static bool _installed;

    /// <summary>Главному окну говорят: движок умер.</summary>
    internal static Action OnDisposedWebView;

    internal static void Install(Dispatcher dispatcher)
    {
        // A later call, even with another dispatcher, returns here once the first subscription has
        // succeeded, so the handler is attached at most once.
        if (dispatcher is null || _installed)
        {
            return;
        }

        try
        {
            dispatcher.UnhandledException += OnUnhandledException;
            _installed = true;
            BridgeLog.Info("ui-guard", "пояс UI-потока поставлен; свой отказ гасится (потолок "
                                       + MaxSwallowedPerSession + "), чужой только записывается");
        }
        catch (Exception exception)
        {
            try
            {
                BridgeLog.Warn("ui-guard", "пояс не встал: " + exception.GetType().Name);
            }
            catch { }
        }
    }

    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            var exception = e.Exception;
            var ours = OwnFaultPolicy.IsOurs(exception);
            if (!ours)
            {
                BridgeLog.Warn("ui-unhandled", "чужой отказ на UI-потоке, не гасим: " + Describe(exception));
                return;
            }

            var n = Interlocked.Increment(ref _swallowed);
            // Example: the 50th own fault logs "50/50" and is handled. The 51st gets n=51, writes
            // the one-time fatal note, and every later one returns with Handled still false.
            if (n > MaxSwallowedPerSession)
            {
                if (!_capAnnounced)
                {
                    _capAnnounced = true;
                    BridgeLog.Fatal("ui-unhandled", "потолок гашения " + MaxSwallowedPerSession
                        + " исчерпан; дальше свои отказы идут как до правки: " + Describe(exception));
                }

                return; // e.Handled остаётся false
            }

            BridgeLog.Fatal("ui-unhandled", "свой отказ на UI-потоке погашен (" + n + "/"
                                            + MaxSwallowedPerSession + "): " + Describe(exception));
            // Handled stops the dispatcher from treating the fault as unhandled. It is set before
            // the callback, whose exceptions are caught, so the fault stays handled either way.
            e.Handled = true;

            // WebView2 умер — окно без него это пустая рамка; пусть главное проведёт эвакуацию
            if (OwnFaultPolicy.NamesOurDisposedWebView(exception, depth: 8))
            {
                try { OnDisposedWebView?.Invoke(); } catch { }
            }
        }
        catch { }
    }

    private static string Describe(Exception exception)
    {
        if (exception is null)
        {
            return "<none>";
        }

        var message = BridgeLog.Flatten(exception);
        // The message is capped at 600 characters and the first stack frame at 300, each with an
        // ellipsis, so one log line stays bounded.
        if (message.Length > 600)
        {
            message = message.Substring(0, 600) + "…";
        }

        // первая строка StackTrace говорит, где случился отказ
        string top;
        try
        {
            var trace = exception.StackTrace ?? "";
            var newline = trace.IndexOf('\n');
            // If the trace has no newline, or starts with one, the whole trimmed trace is used. An
            // empty trace adds no " @ " suffix.
            top = newline > 0 ? trace.Substring(0, newline).Trim() : trace.Trim();
            if (top.Length > 300)
            {
                top = top.Substring(0, 300) + "…";
            }
        }
        catch
        {
            top = "";
        }

        return message + (top.Length == 0 ? "" : " @ " + top);
    }
}
