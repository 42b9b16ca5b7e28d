using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using SolbeRa.Rendering;

namespace SolbeRa.Diagnostics
{
    /// <summary>
    /// Bounded crash/logging path: at every Revit startup, scan the log directory
    /// for FATAL lines that appeared since the last scan marker and upload those
    /// logs to POST /api/diagnostics/crash. Silent on network failure: logging
    /// must never prevent Revit from launching.
    /// </summary>
    public static class CrashUploader
    {
        // Oversized logs ship their tail (the end is where any crash is).
        private const int MaxContentBytes = 636000;
        /// <summary>
        /// 64 000 chars-worth of UTF-8 bytes of the unseen span go out as the trigger, separate
        /// from the full content.
        /// </summary>
        private const int MaxTriggerTailBytes = 64000; // Bounded reason even under a large unseen span.
        private const int ScanDays = 3;   // older logs only get a short expiry notice
        /// <summary>
        /// Matches the tab-delimited level column BridgeLog.Write emits; a message merely
        /// containing "FATAL" does not match.
        /// </summary>
        internal const string FatalToken = "\tFATAL\t";

        public static async Task UploadPendingAsync(string backendUrl, string revitVersion, string machineId, string deviceToken = "")
        {
            try
            {
                var dir = BridgeLog.LogDir;
                if (!Directory.Exists(dir)) return;
                // Local-time cutoff, e.g. on the 10th files last written before the 7th count as
                // old.
                var cutoff = DateTime.Now.Date.AddDays(-ScanDays);
                foreach (var path in ScannableLogs(dir))
                {
                    try
                    {
                        var fi = new FileInfo(path);
                        if (fi.LastWriteTime < cutoff)
                        {
                            // Old logs are not uploaded wholesale (bounded upload keeps
                            // startup safe). One small row says a fatal sits unshipped;
                            // the full log stays on the device. The marker advances ONLY
                            // after the notice actually reaches the backend.
                            await ReportExpiredIfFatalAsync(backendUrl, revitVersion, machineId, path, fi, deviceToken);
                            continue;
                        }
                        var marker = path + ".uploaded";
                        var content = File.ReadAllText(path);
                        // This marker stores a char offset into the decoded text, not a byte
                        // offset like the shipper's marker.
                        var scanned = (int)Math.Min(ReadMarker(marker), int.MaxValue);
                        // Only COMPLETE, written lines count as scanned, so a partial
                        // trailing line (slow flush, crash mid-write) cannot hide a
                        // FATAL forever.
                        var completeLen = content.LastIndexOf('\n') + 1;
                        // A purged/truncated file makes the marker exceed the content;
                        // never let scanning stop on that.
                        if (scanned > completeLen || scanned < 0) scanned = 0;
                        // Nothing new since the last scan; the file is not re-sent.
                        if (completeLen <= scanned)
                        {
                            continue;
                        }
                        var unseen = content.Substring(scanned, completeLen - scanned);
                        if (unseen.IndexOf(FatalToken, StringComparison.Ordinal) < 0)
                        {
                            // With no fatal in the new span, the marker advances at once so the
                            // same lines are not rescanned.
                            TryWriteMarker(marker, completeLen);
                            continue;
                        }
                        // Marker settles only once the backend ACCEPTED the upload —
                        // a transient network failure must not un-flag a crash file.
                        if (await PostAsync(backendUrl, revitVersion, machineId, Path.GetFileName(path),
                                Truncate(content), TruncateTriggerTail(unseen), deviceToken))
                        {
                            TryWriteMarker(marker, completeLen);
                        }
                    }
                    catch { /* one bad file never blocks the rest */ }
                }
            }
            catch { }
        }

        // *.log and rotated *.log.1, oldest-day-first: a burst of crash loops
        // can rotate today's file out BEFORE the next startup, so .log.1 may hold
        // the only evidence of the burst.
        private static string[] ScannableLogs(string dir)
        {
            var all = Directory.GetFiles(dir);
            var keep = new System.Collections.Generic.List<string>(all.Length);
            foreach (var p in all)
                if (p.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                    || p.EndsWith(".log.1", StringComparison.OrdinalIgnoreCase))
                    keep.Add(p);
            // Ordinal sort puts bridge-X.log directly before bridge-X.log.1.
            keep.Sort(StringComparer.OrdinalIgnoreCase); // date-prefixed names sort chronologically; .log.1 rides next to its base
            return keep.ToArray();
        }

        private static async Task ReportExpiredIfFatalAsync(string backendUrl, string revitVersion,
            string machineId, string path, FileInfo fi, string deviceToken)
        {
            try
            {
                var marker = path + ".uploaded";
                var content = File.ReadAllText(path);
                var scanned = (int)Math.Min(ReadMarker(marker), int.MaxValue);
                var completeLen = content.LastIndexOf('\n') + 1;
                if (scanned > completeLen || scanned < 0) scanned = 0;
                if (completeLen <= scanned) return;
                var unseen = content.Substring(scanned, completeLen - scanned);
                if (unseen.IndexOf(FatalToken, StringComparison.Ordinal) < 0)
                {
                    TryWriteMarker(marker, completeLen);
                    return;
                }
                // Whole calendar days between today and the last write, e.g. written the 3rd, read
                // the 10th gives age=7d.
                var ageDays = (int)(DateTime.Now.Date - fi.LastWriteTime.Date).TotalDays;
                if (await PostImmediateAsync(backendUrl, revitVersion, machineId, "crash-log-expired",
                        "a fatal line is sitting unshipped in " + Path.GetFileName(path)
                        + "; age=" + ageDays + "d, bytes=" + fi.Length
                        + ", scan window=" + ScanDays + "d", deviceToken))
                {
                    TryWriteMarker(marker, completeLen);
                }
            }
            catch { }
        }

        private static string Truncate(string content)
        {
            // UTF-8 byte budget: keep the TAIL — the end is where a crash is —
            // cut proportionally in chars
            var byteLen = System.Text.Encoding.UTF8.GetByteCount(content);
            if (byteLen <= MaxContentBytes) return content;
            var chars = content.Length;
            // Keeps a share of chars equal to the byte budget's share, e.g. 1 000 000 bytes over
            // 900 000 chars keeps the last 572 400 chars; with uneven multibyte text the result
            // can still exceed the budget slightly.
            var keepChars = (int)((long)chars * MaxContentBytes / byteLen);
            return "[truncated]" + '\r' + '\n' + content.Substring(chars - keepChars);
        }

        internal static string TruncateTriggerTail(string unseen)
        {
            var bytes = System.Text.Encoding.UTF8.GetByteCount(unseen);
            if (bytes <= MaxTriggerTailBytes) return unseen;
            var chars = unseen.Length;
            var keep = (int)((long)chars * MaxTriggerTailBytes / bytes);
            return unseen.Substring(chars - keep);
        }

        private static async Task<bool> PostAsync(string backendUrl, string revitVersion,
            string machineId, string fileName, string content, string triggerTail, string deviceToken)
        {
            var payload = new { session = BridgeLog.SessionId, bridge = DataExporter.BridgeVersion, revit = revitVersion ?? "", machineId = machineId ?? "", file = fileName, text = content, trigger = triggerTail };
            return await SendAsync(backendUrl, payload, deviceToken, revitVersion ?? "", machineId ?? "", "crash-log");
        }

        /// <summary>One crash/liveness row the moment a fault is detected, e.g. for
        /// EXPIRED unshipped logs that the bounded startup scan does not upload.</summary>
        public static async Task<bool> PostImmediateAsync(string backendUrl, string revitVersion, string machineId, string kind, string details, string deviceToken = "")
        {
            // The payload names a synthetic file and marks the text as a fatal so the crash
            // endpoint treats it like a crash-log row.
            var payload = new { session = BridgeLog.SessionId, bridge = DataExporter.BridgeVersion, revit = revitVersion ?? "", machineId = machineId ?? "", file = kind + ".log", text = "[FATAL] CYRETEC-" + kind.ToUpperInvariant().Replace('-', '_') + " " + details, diagnosticKind = kind };
            return await SendAsync(backendUrl, payload, deviceToken, revitVersion ?? "", machineId ?? "", kind);
        }

        /// <summary>UI diagnostics go out as an immediate row.</summary>
        public static System.Threading.Tasks.Task<bool> PostUiDiagnosticAsync(
            string backendUrl, string revitVersion, string machineId, string kind, string details, string deviceToken = "")
        {
            return PostImmediateAsync(backendUrl, revitVersion, machineId, kind, details, deviceToken);
        }

        private static async Task<bool> SendAsync(string backendUrl, object payload, string deviceToken, string revitVersion, string machineId, string kind)
        {
            try
            {
                // A fresh client per call, with a 15 s timeout; any exception or timeout reports
                // false so the caller leaves its marker unchanged.
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(15);
                    var body = JsonSerializer.Serialize(payload);
                    var metadata = new DiagnosticRequestMetadata(kind, machineId, BridgeLog.SessionId, DataExporter.BridgeVersion, revitVersion);
                    using (var req = DiagnosticRequestFactory.Create(
                        (backendUrl ?? "").TrimEnd('/') + "/api/diagnostics/crash",
                        body, deviceToken, metadata))
                    using (var resp = await http.SendAsync(req))
                    {
                        return resp.IsSuccessStatusCode;
                    }
                }
            }
            catch { return false; }
        }

        // Marker contains the char offset already scanned, so a later run only
        // looks at what appeared since — otherwise a startup crash loop re-sends
        // the same tail every open.
        private static long ReadMarker(string markerPath)
        {
            try
            {
                if (!File.Exists(markerPath)) return 0;
                // Any unparsable, zero or negative value reads as 0, meaning the whole file is
                // rescanned.
                return long.TryParse(File.ReadAllText(markerPath).Trim(), out var v) && v > 0 ? v : 0;
            }
            catch { return 0; }
        }

        // Marker records the CHAR OFFSET OF THE SCANNED UPPER BOUND (last
        // complete line), not the whole content length — a partial trailing
        // line that contained a FATAL is then not silently written off as
        // already reviewed.
        private static void TryWriteMarker(string markerPath, long scannedChars)
        {
            try { File.WriteAllText(markerPath, scannedChars.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            catch { }
        }
    }
}
