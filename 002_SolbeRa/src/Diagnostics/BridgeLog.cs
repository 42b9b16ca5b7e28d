using System;
using System.IO;
using System.Threading;

namespace SolbeRa.Diagnostics
{
    /// <summary>
    /// Durable local trail, kept even when no console was attached (Revit launched
    /// from the Start Menu / an icon, the normal installed way). Operational
    /// milestones AND fatal operation faults during a run go here.
    /// Never throws — a logging fault must not take the bridge down.
    /// </summary>
    public static class BridgeLog
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// 5 MiB per file; once exceeded, the next write moves the file to .1, replacing any
        /// earlier .1.
        /// </summary>
        private const long MaxBytes = 5 * 1024 * 1024;

        // A per-process id tagged into every line, so one file can hold several
        // runs and a session filter is one grep away.
        public static readonly string SessionId = Guid.NewGuid().ToString("N").Substring(0, 8);

        public static string LogDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CYRETEC", "logs");
            }
        }

        /// <summary>Full path of TODAY's file. Computed each call so a process that
        /// outlives midnight cannot write into a frozen snapshot of yesterday.</summary>
        public static string CurrentLogPath
        {
            // Local-time date in the name, e.g. bridge-20240131.log; the yyyyMMdd form makes
            // ordinal sort chronological, which the shipper and uploader rely on.
            get { return Path.Combine(LogDir, "bridge-" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public static void Info(string area, string message) { Write("INFO", area, message); }
        public static void Warn(string area, string message) { Write("WARN", area, message); }

        /// <summary>A faulted OPERATION during a live Revit session. Always the full
        /// exception text, INCLUDING inner exceptions and the throw point, so the
        /// fault can be attributed from this file alone. The line is also handed
        /// to the live fatal sink, if one is set.</summary>
        public static void Fatal(string area, string message, Exception ex = null)
        {
            // The file gets the line before the sink does, so a sink fault cannot lose it.
            var full = ex == null ? message : message + " :: " + Flatten(ex);
            Write("FATAL", area, full);
            Deliver(area, full);
        }

        // Live-delivery hook: the bridge cannot depend on Core, so the Revit start
        // wires a SINK that forwards every FATAL line.
        private static Action<string, string> _fatalSink;
        public static void SetFatalSink(Action<string, string> sink) { _fatalSink = sink; }

        // Re-entrancy guard: if the sink itself ends in a BridgeLog.Fatal, the nested
        // call only writes to the file and never goes back into the sink.
        [ThreadStatic] private static bool _inSink;

        // Live-fatal cap: a burst of fatals would otherwise cost one sink call each.
        // The file keeps everything; the LIVE channel stops after the cap, and one
        // extra line is recorded so a capped session is itself traceable.
        private const int MaxFatalDeliveriesPerSession = 20;
        private static int _sinkSent;
        private static bool _capAnnounced;

        private static void Deliver(string area, string text)
        {
            // Read once into a local so a concurrent SetFatalSink cannot null it between the check
            // and the call.
            var sink = _fatalSink;
            if (sink == null || _inSink) return;
            try { _inSink = true;
                // The counter keeps rising past the cap; only the first over-cap call writes the
                // WARN, later ones return silently.
                if (Interlocked.Increment(ref _sinkSent) > MaxFatalDeliveriesPerSession)
                {
                    if (!_capAnnounced) { _capAnnounced = true;
                        Write("WARN", "crash-delivery", "live FATAL delivery capped at " + MaxFatalDeliveriesPerSession
                            + " for this session; further fatals stay in this file only"); }
                    return;
                }
                // Sink exceptions are swallowed; _inSink is always cleared in finally so the next
                // fatal on this thread can deliver.
                sink(area, text); } catch { }
            finally { _inSink = false; }
        }

        // Whole exception chain on ONE line (up to 5 inner exceptions) plus the
        // first stack frame — truncation beats a 40-line stack dump.
        public static string Flatten(Exception ex)
        {
            if (ex == null) return "";
            var s = ex.GetType().Name + ": " + ex.Message;
            var inner = ex.InnerException;
            // i++ < 5 lets at most five inner exceptions through, e.g. a chain six deep drops the
            // innermost.
            for (var i = 0; inner != null && i++ < 5; inner = inner.InnerException)
                s += " <- " + inner.GetType().Name + ": " + inner.Message;
            try
            {
                var st = ex.StackTrace;
                if (!string.IsNullOrEmpty(st))
                {
                    var nl = st.IndexOf('\n');
                    // Only the first stack frame (the throw point) is kept; a trace with no
                    // newline is used whole.
                    s += " @ " + (nl > 0 ? st.Substring(0, nl) : st).Trim();
                }
            }
            catch { }
            return s;
        }

        private static void Write(string level, string area, string message)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(LogDir);
                    // Path is recomputed under the lock so rotation and the append target the same
                    // day's file.
                    var path = CurrentLogPath;
                    var fi = new FileInfo(path);
                    // The size check comes before the append, so a file can exceed MaxBytes by one
                    // line.
                    if (fi.Exists && fi.Length > MaxBytes)
                    {
                        var old = path + ".1";
                        try { if (File.Exists(old)) File.Delete(old); } catch { }
                        try { File.Move(path, old); } catch { }
                    }
                    // CR/LF in the message become spaces so each entry is exactly one line; the
                    // shipper and uploader both count on whole newline-terminated lines.
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + level + "\t" + SessionId + "\t" + area + "\t" + (message ?? "").Replace("\r", " ").Replace("\n", " ") + "\r\n");
                }
            }
            catch { }
        }
    }
}
