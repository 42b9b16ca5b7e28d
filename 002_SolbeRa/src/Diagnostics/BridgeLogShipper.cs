using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace SolbeRa.Diagnostics
{
    /// <summary>
    /// Ships the local bridge trail: tails the log files and POSTs new complete
    /// lines to the backend on a background thread.
    /// Never throws into Revit — shipping faults become silence plus local log lines.
    /// </summary>
    public static class BridgeLogShipper
    {
        private static int _started;

        internal const string Route = "/api/diagnostics/bridge-log";
        internal const int IntervalMs = 30000;
        internal const int StartDelayMs = 15000;      // never during the bind/first-paint moment
        internal const int MaxBackoffMs = 600000;     // cap the retry delay at 10 min

        public static void Start(string backendUrl, string revitVersion, string machineId, string deviceToken)
        {
            // Exchange makes Start idempotent; a later Start with different arguments is ignored.
            if (Interlocked.Exchange(ref _started, 1) == 1) return; // one shipper per Revit session
            try
            {
                var url = (backendUrl ?? "").TrimEnd('/') + Route;
                _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var core = new BridgeLogShipperCore(BridgeLog.LogDir,
                    (file, offset, text) => Post(url, file, offset, text, revitVersion ?? "", machineId ?? "", deviceToken ?? ""));
                var thread = new Thread(() => Loop(core)) { IsBackground = true, Name = "CYRETEC log shipper", Priority = ThreadPriority.BelowNormal };
                thread.Start();
                BridgeLog.Info("log-shipper", "журнал уезжает на сервер: " + url);
            }
            catch { /* shipping liveness never breaks the bridge */ }
        }

        // Wake the delivery thread now. Never throws.
        public static void Nudge() { try { Wake.Set(); } catch { } }

        private static void Loop(BridgeLogShipperCore core)
        {
            // The first pass waits StartDelayMs unless Nudge wakes it sooner.
            try { Wake.WaitOne(StartDelayMs); } catch { }
            var delay = IntervalMs;
            while (true)
            {
                ShipOutcome outcome;
                try { outcome = core.ShipOnce(DateTime.UtcNow); }
                catch { outcome = ShipOutcome.RetryLater; } // never a dead shipper on one bad pass
                if (outcome == ShipOutcome.Disabled)
                {
                    BridgeLog.Warn("log-shipper", "у сервера нет приёмника журнала (404/410) — отправка выключена до перезапуска Ревита");
                    return; // old servers: allowlist 404 / retired 410 — the trail just stays local
                }
                // Backoff doubles only on RetryLater: 30s, 60s, 120s … capped at 600s; Shipped and
                // Nothing both reset to 30s.
                delay = outcome == ShipOutcome.RetryLater ? Math.Min(delay * 2, MaxBackoffMs) : IntervalMs;
                // Nudge can cut any wait short, including a backoff wait.
                try { Wake.WaitOne(delay); } catch { return; }
            }
        }

        // HTTP status of the POST, 0 when there was no transport
        private static int Post(string url, string file, long offset, string text, string revitVersion, string machineId, string deviceToken)
        {
            try
            {
                var client = _http;
                if (client == null) return 0;
                var body = JsonSerializer.Serialize(new { file, offset, text });
                var metadata = new DiagnosticRequestMetadata("bridge-log", machineId, BridgeLog.SessionId, Rendering.DataExporter.BridgeVersion, revitVersion);
                using (var request = DiagnosticRequestFactory.Create(url, body, deviceToken, metadata))
                using (var response = client.SendAsync(request).GetAwaiter().GetResult()) // background shipper thread; no Revit frame awaiting
                    return (int)response.StatusCode;
            }
            catch { return 0; }
        }

        private static HttpClient _http;                // the shipper keeps it across its lifetime
        private static readonly AutoResetEvent Wake = new AutoResetEvent(false); // Nudge() target
    }

    internal sealed class BridgeLogShipperCore
    {
        internal const int MaxBatchBytes = 160 * 1024;
        /// <summary>
        /// A file seen for the first time ships only its last 160 KiB; the cut may land mid-line,
        /// which ShipRange then skips past.
        /// </summary>
        internal const int FirstSightTailBytes = 160 * 1024; // new/rotated files ship THIS much recent history, not their whole past
        internal const int MaxBatchesPerFilePerPass = 8;    // one pass never monopolizes the shipper thread
        internal static readonly TimeSpan MaxFileAge = TimeSpan.FromDays(2);
        private readonly string _dir;
        private readonly Func<string, long, string, int> _post; // (file, offset, text) -> HTTP status, 0 = no transport
        // marker format: "<byte offset> <base64 fingerprint>" — the fingerprint
        // (first FingerprintBytes) identifies the file so rotation is unmistakable
        internal const string MarkerSuffix = ".shipped";
        internal const int FingerprintBytes = 64;

        internal BridgeLogShipperCore(string dir, Func<string, long, string, int> post)
        {
            _dir = dir ?? "";
            _post = post ?? throw new ArgumentNullException(nameof(post));
        }

        // One pass: returns Shipped if anything shipped OK (caller resets backoff).
        internal ShipOutcome ShipOnce(DateTime nowUtc)
        {
            if (!Directory.Exists(_dir)) return ShipOutcome.Nothing;
            var anyShipped = false;
            foreach (var path in CurrentLogs(_dir))
            {
                FileInfo fi;
                try { fi = new FileInfo(path); } catch { continue; }
                // Files untouched for over two days are left alone, whatever their marker says.
                if (!fi.Exists || nowUtc - fi.LastWriteTimeUtc > MaxFileAge) continue;
                var marker = path + MarkerSuffix;
                var state = ReadState(marker);
                var pos = state.Pos;
                // ReadState returns -1 for an absent or unreadable marker; that is what "first
                // sight" means.
                var firstSight = pos < 0;
                if (firstSight) pos = Math.Max(0, fi.Length - FirstSightTailBytes);
                // anchor check: same name is not the same file (rotation / wipe).
                // The rotated-out file (<name>.1) ships its unsent remainder first,
                // then the fresh live file starts from offset 0.
                if (!firstSight && IsRotated(path, fi.Length, state))
                {
                    var prev = path + ".1";
                    // The marker's offset is only reused against .1 when .1 still begins with the
                    // recorded fingerprint; an empty fingerprint is trusted blindly.
                    if (state.Fingerprint.Length == 0 || StartsWith(prev, state.Fingerprint))
                    {
                        // Progress on .1 is recorded under its own fingerprint, so a transient
                        // failure or the per-pass batch cap resumes it next pass where it stopped.
                        var prevPos = pos;
                        var prevOutcome = ShipRange(prev, pos, false, p => { prevPos = p; WriteState(marker, p, state.Fingerprint); });
                        if (prevOutcome == ShipOutcome.Disabled) return prevOutcome;
                        if (prevOutcome == ShipOutcome.RetryLater) return prevOutcome;
                        if (prevOutcome == ShipOutcome.Shipped) anyShipped = true;
                        // .1 moved on but has bytes left: the live file waits until .1 is drained.
                        if (prevPos > pos && prevPos < new FileInfo(prev).Length) continue;
                    }
                    pos = 0;
                    // The marker is reset to 0 with the new fingerprint before the live file
                    // ships, so a crash afterwards resumes from the start of the new file rather
                    // than past unsent lines.
                    WriteState(marker, 0, Prefix(path)); // re-anchor BEFORE shipping: a death mid-pass restarts, never skips
                }
                var outcome = ShipRange(path, pos, firstSight && pos > 0,
                    newPos => WriteState(marker, newPos, Prefix(path))); // write as it goes

                if (outcome == ShipOutcome.Disabled || outcome == ShipOutcome.RetryLater) return outcome;
                if (outcome == ShipOutcome.Shipped) anyShipped = true;
            }
            return anyShipped ? ShipOutcome.Shipped : ShipOutcome.Nothing;
        }

        private static bool IsRotated(string path, long length, MarkerState state)
        {
            // An offset beyond the current length can only mean the file shrank.
            if (state.Pos > length) return true; // truncated in place
            return state.Fingerprint.Length != 0 && !StartsWith(path, state.Fingerprint);
        }

        // Ships complete lines from byte offset pos; stops at a transient error so a
        // marker never passes a batch the backend may still take. A permanently
        // refused batch is skipped.
        private ShipOutcome ShipRange(string path, long pos, bool startsMidLine, Action<long> advanced)
        {
            var any = false;
            for (var batches = 0; batches < MaxBatchesPerFilePerPass; batches++)
            {
                byte[] buf;
                int len;
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        if (pos >= fs.Length) break;
                        fs.Seek(pos, SeekOrigin.Begin);
                        // At most 160 KiB per batch; the int cast is safe because of that cap.
                        buf = new byte[(int)Math.Min(MaxBatchBytes, fs.Length - pos)];
                        var got = 0;
                        while (got < buf.Length)
                        {
                            var r = fs.Read(buf, got, buf.Length - got);
                            if (r <= 0) break;
                            got += r;
                        }
                        len = got;
                    }
                }
                catch { break; } // file vanished mid-pass — next pass re-detects rotation
                if (len <= 0) break;

                int start = 0;
                if (startsMidLine)
                {
                    var nl = Array.IndexOf(buf, (byte)'\n', 0, len);
                    if (nl < 0) break;      // no line boundary in the first window: keep marker until it lands
                    start = nl + 1;
                    startsMidLine = false;  // mid-line offset exists only once, by definition
                    // If the only newline is the last byte read, the offset advances past it and
                    // the loop reads again.
                    if (start >= len) { pos += start; advanced(pos); continue; } // tail was one partial line only
                }
                // end = just after the last newline; a partial final line rides the next batch
                var end = Array.LastIndexOf(buf, (byte)'\n', len - 1, len - start);
                int stop;
                if (end >= start) stop = end + 1;
                else if (len == MaxBatchBytes) stop = len;   // genuinely enormous line: force-ship, never wedge
                else break;                                   // partial tail: wait for more bytes / eventual rotation

                var text = System.Text.Encoding.UTF8.GetString(buf, start, stop - start);
                // The offset sent is the byte position of the first shipped byte in the file,
                // after any skipped partial line.
                var status = SafePost(Path.GetFileName(path), pos + start, text);
                if (status >= 200 && status < 300)
                {
                    pos += stop;
                    advanced(pos);
                    any = true;
                }
                else
                {
                    if (status == 404 || status == 410) return ShipOutcome.Disabled; // no receiver ⇒ stop for this session
                    if (IsTransient(status)) return ShipOutcome.RetryLater;
                    // Other non-2xx statuses (e.g. 400, 413) advance past the batch so one
                    // rejected batch cannot block the file forever.
                    pos += stop;
                    advanced(pos);
                }
            }
            return any ? ShipOutcome.Shipped : ShipOutcome.Nothing;
        }

        internal static bool IsTransient(int status)
            => (status <= 0 || status == 408 || status == 429 || status >= 500);

        private int SafePost(string file, long offset, string text)
        {
            try { return _post(file, offset, text); }
            catch { return 0; }
        }

        internal static System.Collections.Generic.IEnumerable<string> CurrentLogs(string dir)
        {
            string[] all;
            try { all = Directory.GetFiles(dir); } catch { yield break; }
            // oldest-day-first keeps ordering stable; anchors make the protocol robust anyway
            Array.Sort(all, StringComparer.OrdinalIgnoreCase);
            foreach (var p in all)
                if (p.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) yield return p;
        }

        // marker content: "<byte>" or "<byte> <base64 fingerprint>"
        internal readonly struct MarkerState
        {
            internal MarkerState(long pos, byte[] fingerprint)
            {
                Pos = pos;
                Fingerprint = fingerprint ?? Array.Empty<byte>();
            }

            internal long Pos { get; }
            internal byte[] Fingerprint { get; }
        }

        internal static MarkerState ReadState(string markerPath)
        {
            try
            {
                if (!File.Exists(markerPath)) return new MarkerState(-1, null);
                var parts = File.ReadAllText(markerPath).Trim().Split(' ');
                // A negative or unparsable offset counts as first sight; a bad fingerprint only
                // empties the fingerprint.
                if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) || p < 0) return new MarkerState(-1, null);
                var fp = Array.Empty<byte>();
                if (parts.Length > 1)
                {
                    try { fp = Convert.FromBase64String(parts[1]); } catch { fp = Array.Empty<byte>(); }
                }
                return new MarkerState(p, fp);
            }
            catch { return new MarkerState(-1, null); } // unreadable/absent = first sight
        }

        internal static long ReadMarker(string markerPath) => ReadState(markerPath).Pos;

        private static void WriteState(string markerPath, long pos, byte[] fingerprint)
        {
            try
            {
                var content = pos.ToString(CultureInfo.InvariantCulture);
                if (fingerprint.Length != 0) content += " " + Convert.ToBase64String(fingerprint);
                File.WriteAllText(markerPath, content);
            }
            catch { /* unwritable marker = possible re-ship */ }
        }

        // First FingerprintBytes of the file. Empty when unreadable.
        private static byte[] Prefix(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Files shorter than FingerprintBytes give a shorter fingerprint; an empty
                    // file gives an empty one, which disables the rotation check.
                    var b = new byte[(int)Math.Min(FingerprintBytes, fs.Length)];
                    var got = 0;
                    while (got < b.Length)
                    {
                        var r = fs.Read(b, got, b.Length - got);
                        if (r <= 0) break;
                        got += r;
                    }
                    if (got == b.Length) return b;
                    var exact = new byte[got];
                    Array.Copy(b, exact, got);
                    return exact;
                }
            }
            catch { return Array.Empty<byte>(); }
        }

        private static bool StartsWith(string path, byte[] expected)
        {
            var head = Prefix(path);
            // A file shorter than the expected prefix cannot match, so a truncated-and-rewritten
            // file reads as rotated.
            if (head.Length < expected.Length) return false;
            for (var i = 0; i < expected.Length; i++) if (head[i] != expected[i]) return false;
            return true;
        }
    }
}
