/*
 * Uploads one file from a fixed folder under the temp directory to a backend in chunks, each with
 * its own SHA-256, and resumes from the byte ranges the backend reports it already holds.
 * FileUploader.Start checks a command with UploadCommand.Validate, UploadBase and
 * UploadPathPolicy.Resolve. It then starts a background thread that opens a FileUploadSource and
 * runs FileUploadCore over an HttpUploadTransport. The core asks which ranges arrived, hashes
 * every byte while sending only missing chunks, and checks the file did not change. It then posts
 * completion with the whole-file hash and refills gaps when the backend answers 409. A shared
 * dictionary keyed by ticket holds one cancellation source per running transfer, so a newer
 * command for the same ticket cancels the older one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SolbeRa.Diagnostics;

namespace SolbeRa.Transfer
{
    /// <summary>
    /// Wire constants shared by the plugin and the backend.
    /// </summary>
    internal static class FileUploadProtocol
    {
        internal const string Schema = "telveren-file-upload/1";
        /// <summary>
        /// Name of the only folder, under the temp path, that UploadPathPolicy lets uploads read
        /// from.
        /// </summary>
        internal const string OutputFolderName = "telveren_out";

        /// <summary>
        /// Bounds FileUploadCore uses to clamp a requested chunk size: a request of 1,000 bytes
        /// becomes 65,536, and one of 20 MiB becomes 8 MiB.
        /// </summary>
        internal const int MaxChunkBytes = 8 * 1024 * 1024;
        internal const int MinChunkBytes = 64 * 1024;

        /// <summary>
        /// Header names: the token goes on every request, the chunk hash on each PUT, and the held
        /// byte ranges are read from the status GET response.
        /// </summary>
        internal const string TokenHeader = "X-Telveren-Upload-Token";
        internal const string ChunkShaHeader = "X-Chunk-Sha256";
        internal const string ReceivedHeader = "X-Telveren-Received";
        /// <summary>
        /// Joined with the ticket to form the only upload path UploadCommand.Validate accepts, e.g.
        /// "/api/uploads/upl_" followed by the ticket's 32 hex digits.
        /// </summary>
        internal const string UploadPathPrefix = "/api/uploads/";

        /// <summary>The only folder uploads read from: the folder the scripts write into.</summary>
        internal static string OutputRoot(string tempPath)
        {
            // A null temp path becomes empty, so the result is the bare folder name, which Resolve
            // later makes absolute against the current directory through GetFullPath.
            return Path.Combine(tempPath ?? "", OutputFolderName);
        }

        /// <summary>Ticket shape: "upl_" followed by 32 lowercase hex digits.</summary>
        internal static bool IsTicket(string value)
        {
            // 36 is the four-character prefix plus 32 digits; uppercase hex is refused, so "upl_"
            // followed by "ABC..." fails.
            if (value == null || value.Length != 36 || !value.StartsWith("upl_", StringComparison.Ordinal)) return false;
            for (int i = 4; i < value.Length; i++)
            {
                char c = value[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        /// <summary>Token shape: 20 to 200 URL-safe characters.</summary>
        internal static bool IsToken(string value)
        {
            // Only ASCII letters, digits, '-' and '_' pass; a space, '+', '/' or '=' makes the
            // token malformed.
            if (value == null || value.Length < 20 || value.Length > 200) return false;
            foreach (char c in value)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Parses an X-Telveren-Received header: comma separated
        /// "start-end" pairs, end exclusive. Malformed pairs are skipped.
        /// </summary>
        internal static List<KeyValuePair<long, long>> ParseRanges(string header)
        {
            var ranges = new List<KeyValuePair<long, long>>();
            // A null, empty or whitespace header gives an empty list, which Covered treats as
            // nothing held.
            if (string.IsNullOrWhiteSpace(header)) return ranges;
            foreach (string part in header.Split(','))
            {
                int dash = part.IndexOf('-');
                // A dash at index 0 (a leading minus) or no dash at all skips the pair;
                // NumberStyles.None below also refuses signs, inner spaces and thousands
                // separators.
                if (dash <= 0) continue;
                long start, end;
                // Example: "0-65536, 131072-196608" yields two ranges; "5-5" and "9-3" are dropped
                // by the end > start test, and a number beyond long.MaxValue fails TryParse and is
                // dropped.
                if (long.TryParse(part.Substring(0, dash).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out start)
                    && long.TryParse(part.Substring(dash + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out end)
                    && end > start)
                {
                    ranges.Add(new KeyValuePair<long, long>(start, end));
                }
            }
            return ranges;
        }

        /// <summary>True when the byte range [offset, offset+count) is already held by the backend.</summary>
        internal static bool Covered(List<KeyValuePair<long, long>> ranges, long offset, long count)
        {
            foreach (var range in ranges)
            {
                // The chunk must lie inside one single range: with ranges (0,100) and (100,200), a
                // chunk at offset 50 with count 100 is not covered, since neither range alone
                // contains it.
                if (range.Key <= offset && offset + count <= range.Value) return true;
            }
            return false;
        }

        /// <summary>SHA-256 as lowercase hex.</summary>
        internal static string Hex(byte[] hash)
        {
            // Two lowercase digits per byte, so a 32-byte SHA-256 digest gives the 64-character
            // form sent in the chunk header and the completion body.
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>JSON string literal for request bodies; full escaping, no external JSON dependency.</summary>
        internal static string JsonString(string value)
        {
            var sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }

    /// <summary>
    /// Immutable verdict of UploadPathPolicy.Resolve: Allow carries the resolved full path with an
    /// empty reason, Deny carries a reason with an empty path, so callers must test Allowed before
    /// using FullPath.
    /// </summary>
    internal sealed class UploadPathDecision
    {
        private UploadPathDecision(bool allowed, string fullPath, string reason)
        {
            Allowed = allowed;
            FullPath = fullPath;
            Reason = reason;
        }

        internal bool Allowed { get; }
        internal string FullPath { get; }
        internal string Reason { get; }

        internal static UploadPathDecision Allow(string path) { return new UploadPathDecision(true, path, ""); }
        internal static UploadPathDecision Deny(string reason) { return new UploadPathDecision(false, "", reason); }
    }

    /// <summary>
    /// Decides whether a requested file may be uploaded. The rule is strict: only real
    /// files inside the configured output folder; nothing else may be read through this code.
    /// </summary>
    internal static class UploadPathPolicy
    {
        /// <summary>
        /// Resolves and checks a path. canonical maps a path to its 8.3-free long form and
        /// isReparsePoint reports whether a path is a link — both injectable so the policy is
        /// testable on any OS.
        /// </summary>
        internal static UploadPathDecision Resolve(
            string root,
            string requested,
            Func<string, string> canonical = null,
            Func<string, bool> isReparsePoint = null)
        {
            // With the defaults the checks are purely textual: paths are used as given and nothing
            // counts as a link; FileUploader.Start passes LongPath and IsReparsePoint for the real
            // checks.
            if (canonical == null) canonical = path => path;
            if (isReparsePoint == null) isReparsePoint = _ => false;

            if (string.IsNullOrWhiteSpace(root)) return UploadPathDecision.Deny("output folder is unknown");
            if (string.IsNullOrWhiteSpace(requested)) return UploadPathDecision.Deny("path is required");

            string trimmed = requested.Trim();
            // The test runs on the trimmed text, so a leading or trailing newline is removed by
            // Trim rather than refused, while a tab or NUL inside the path is refused.
            foreach (char ch in trimmed)
            {
                if (ch < 32) return UploadPathDecision.Deny("path contains control characters");
            }

            // UNC (\\host\share) and device namespaces (\\?\, \\.\) are refused outright:
            // they leave the local filesystem and bypass the folder boundary checks below.
            if (trimmed.StartsWith("\\\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                return UploadPathDecision.Deny("network and device paths are not allowed");
            }

            string canonicalRoot;
            string resolved;
            string full;
            try
            {
                // The trailing separator is trimmed so the prefix below ends in exactly one
                // separator. Both "...\telveren_out\" and "...\telveren_out" give the same prefix.
                canonicalRoot = canonical(Path.GetFullPath(root)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A relative request is joined to the root; a rooted one is kept as given and
                // passes only if it still lands inside the root. Example: root
                // C:\Temp\telveren_out with "..\x.txt" resolves to C:\Temp\x.txt and is refused
                // below.
                resolved = Path.IsPathRooted(trimmed) ? trimmed : Path.Combine(canonicalRoot, trimmed);
                // GetFullPath collapses "." and ".." segments before canonical expands short
                // names, so the prefix test compares two normalized forms; any exception here,
                // such as an illegal character, becomes a denial.
                full = canonical(Path.GetFullPath(resolved));
            }
            catch (Exception ex)
            {
                return UploadPathDecision.Deny("path is not valid: " + ex.GetType().Name);
            }

            // Case-insensitive prefix check: file systems on Windows are case-insensitive and the
            // requested path may differ only in case from the real directory name.
            string prefix = canonicalRoot + Path.DirectorySeparatorChar;
            // The trailing separator rejects sibling folders such as "telveren_out2". The length
            // test rejects the output folder itself.
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || full.Length <= prefix.Length)
            {
                return UploadPathDecision.Deny("only files inside the TELVEREN output folder can be uploaded (" + canonicalRoot + "); write the file there first");
            }

            // NTFS alternate data streams ("name.ext:stream") are never a legitimate upload.
            if (full.IndexOf(':', prefix.Length) >= 0)
            {
                return UploadPathDecision.Deny("alternate data streams are not allowed");
            }

            try
            {
                // Every component from the root down to the file itself is tested, so a link at
                // any level is refused. Example: for root\a\b.txt it checks root, then root\a,
                // then root\a\b.txt; empty segments from doubled separators are skipped.
                if (isReparsePoint(canonicalRoot)) return UploadPathDecision.Deny("the output folder is a link");
                string rest = full.Substring(prefix.Length);
                string cursor = canonicalRoot;
                foreach (string part in rest.Split(Path.DirectorySeparatorChar))
                {
                    if (part.Length == 0) continue;
                    cursor = cursor + Path.DirectorySeparatorChar + part;
                    // With FileUploader.IsReparsePoint a component that does not exist counts as
                    // no link, so a missing file passes here; Start checks existence afterwards.
                    if (isReparsePoint(cursor)) return UploadPathDecision.Deny("links inside the output folder are not allowed");
                }
            }
            catch (Exception ex)
            {
                // A folder we cannot even stat must not become a foothold for upload reads.
                return UploadPathDecision.Deny("path could not be checked: " + ex.GetType().Name);
            }

            // FullPath is the canonical form, the one FileUploader opens, logs and reports back.
            return UploadPathDecision.Allow(full);
        }
    }

    /// <summary>
    /// Outcome of one FileUploadCore.Run or of a run stopped before the core started; Sha256 is
    /// empty unless the whole-file hash had been computed.
    /// </summary>
    internal sealed class UploadResult
    {
        internal UploadResult(UploadOutcome outcome, string message, long bytesSent, string sha256)
        {
            Outcome = outcome;
            Message = message;
            BytesSent = bytesSent;
            Sha256 = sha256;
        }

        internal UploadOutcome Outcome { get; }
        internal string Message { get; }
        internal long BytesSent { get; }
        internal string Sha256 { get; }
    }

    /// <summary>
    /// The upload loop itself, independent of Revit and HTTP: reads the file, asks the
    /// backend what it already has, sends the missing chunks with retries, and completes.
    /// </summary>
    internal sealed class FileUploadCore
    {
        /// <summary>Waits between retries: 1, 2, 4, 8, 15 and 30 s.</summary>
        internal static readonly int[] BackoffMs = { 1000, 2000, 4000, 8000, 15000, 30000 };

        /// <summary>
        /// Collaborators and settings fixed at construction; sleep, cancel check and log are
        /// injected, so the loop itself touches no threads or logging directly.
        /// </summary>
        private readonly IUploadTransport _transport;
        private readonly IUploadSource _source;
        private readonly int _chunk;
        private readonly long _maxBytes;
        private readonly Action<int> _sleep;
        private readonly Func<bool> _cancelled;
        private readonly Action<string> _log;

        internal FileUploadCore(
            IUploadTransport transport,
            IUploadSource source,
            int chunkSize,
            long maxBytes,
            Action<int> sleep = null,
            Func<bool> cancelled = null,
            Action<string> log = null)
        {
            _transport = transport ?? throw new ArgumentNullException("transport");
            _source = source ?? throw new ArgumentNullException("source");
            _chunk = Math.Max(FileUploadProtocol.MinChunkBytes, Math.Min(FileUploadProtocol.MaxChunkBytes, chunkSize));
            // A non-positive limit means no limit; FileUploader passes command.MaxBytes, which
            // stays 0 unless the command sets it.
            _maxBytes = maxBytes > 0 ? maxBytes : long.MaxValue;
            // Defaults: a real thread sleep, a cancel check that is always false, and a log that
            // drops lines.
            _sleep = sleep ?? (ms => Thread.Sleep(ms));
            _cancelled = cancelled ?? (() => false);
            _log = log ?? (_ => { });
        }

        /// <summary>Chunk size actually used (the request may be clamped).</summary>
        internal int ChunkSize { get { return _chunk; } }

        /// <summary>5xx, timeouts and network errors are worth retrying; everything else is terminal.</summary>
        internal static bool IsTransient(int status)
        {
            // Status 0 and below stands for a transport failure, since HttpUploadTransport.Send
            // returns 0 on any exception; 507 is left out, so storage-full ends at once instead of
            // being retried. Example: 503 and 429 retry, 404 and 409 do not.
            return status <= 0 || status == 408 || status == 429 || (status >= 500 && status != 507);
        }

        /// <summary>A newer command replaced the token: the transfer ends and is not a failure.</summary>
        internal static bool IsSuperseded(int status)
        {
            // Terminal checks cancellation before this, so a cancelled run reports Cancelled even
            // if its last status was 401.
            return status == 401 || status == 403;
        }

        /// <summary>
        /// Drives one upload to a single UploadResult; read failures from the source become Failed
        /// results in the catch blocks, while other exceptions reach the caller.
        /// </summary>
        internal UploadResult Run()
        {
            long bytesSent = 0;
            try
            {
                long size = _source.Length;
                // Empty files and files over the limit fail before any request other than the
                // abort request sent by Fail.
                if (size <= 0) return Fail("file is empty", 0, "", abort: true);
                if (size > _maxBytes) return Fail("file is " + size + " bytes; the limit is " + _maxBytes, 0, "", abort: true);

                // Resume point: ask what already arrived.
                List<KeyValuePair<long, long>> have = new List<KeyValuePair<long, long>>();
                // Non-200 answers that Terminal lets through, such as 409, and a 200 without the
                // ranges header both leave have empty, so every chunk is sent as for a fresh
                // upload.
                int statusCode = WithRetries(() =>
                {
                    int code = _transport.GetReceived(out List<KeyValuePair<long, long>> received);
                    if (code == 200) have = received;
                    return code;
                }, "status");
                // After exhausted retries Terminal returns Failed; after cancellation it returns
                // Cancelled.
                if (Terminal(statusCode, "status") is UploadResult aborted) return aborted;

                // Sized to the smaller of chunk and file, so a 100,000-byte file allocates 100,000
                // bytes; the same buffer is reused for every chunk and by Refill.
                byte[] buffer = new byte[(int)Math.Min(_chunk, size)];
                string sha;

                using (SHA256 sha256 = SHA256.Create())
                {
                    // Example: a 20 MiB file with 8 MiB chunks gives offsets 0, 8 MiB and 16 MiB,
                    // the last with count 4 MiB.
                    for (long offset = 0; offset < size; offset += _chunk)
                    {
                        // Checked before each chunk, so cancellation stops the loop between chunks
                        // and reports the bytes sent so far.
                        if (_cancelled())
                        {
                            return new UploadResult(UploadOutcome.Cancelled, "cancelled", bytesSent, "");
                        }

                        int count = (int)Math.Min(_chunk, size - offset);
                        ReadExactly(offset, buffer, count);
                        // Every chunk is hashed in file order, held or not, because the completion
                        // hash must cover the whole file; hashing only sent chunks would give the
                        // digest of a partial file on resume.
                        sha256.TransformBlock(buffer, 0, count, null, 0);

                        // Already held by the backend (a previous attempt of
                        // this command, or a chunk whose answer was lost): no bytes needed.
                        if (FileUploadProtocol.Covered(have, offset, count)) continue;

                        // SendChunk returns null on success, so the pattern only matches a
                        // terminal result.
                        if (SendChunk(offset, size, buffer, count) is UploadResult stopped)
                        {
                            return stopped;
                        }
                        bytesSent += count;
                    }

                    // Finalizing with an empty block closes the incremental hash, so Hash holds
                    // the digest of all bytes fed through TransformBlock.
                    sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    sha = FileUploadProtocol.Hex(sha256.Hash);
                }

                // A writer still owning the file would leave the upload complete but stale.
                if (_source.ChangedSinceOpen())
                {
                    return Fail("the file changed while it was being uploaded", bytesSent, sha, abort: true);
                }

                // The completion carries the whole-file hash. A conflict means the
                // backend lacks part of the file, so the unheld ranges are sent again.
                for (int attempts = 0; attempts < 3; attempts++)
                {
                    // Each completion call gets its own retry cycle; a 409 on the first or second
                    // attempt triggers Refill and another completion, while a 409 on the third
                    // falls through to the refusal below, which aborts.
                    int code = WithRetries(() => _transport.Complete(size, sha), "complete");
                    if (code == 200) return new UploadResult(UploadOutcome.Completed, "uploaded", bytesSent, sha);
                    if (code == 409 && attempts < 2)
                    {
                        UploadResult refill = Refill(size, buffer);
                        if (refill != null) return refill;
                        continue;
                    }
                    if (Terminal(code, "complete") is UploadResult stopped) return stopped;
                    // 422 fails without the abort request; every other refused code also sends it.
                    return Fail("server refused completion (HTTP " + code + ")", bytesSent, sha, abort: code != 422);
                }
                return Fail("server did not accept completion", bytesSent, sha, abort: true);
            }
            catch (IOException ex)
            {
                // Raised by ReadExactly on a short read or by the source itself; BytesSent keeps
                // what was sent before the failure.
                return Fail("the file could not be read: " + ex.GetType().Name, bytesSent, "", abort: true);
            }
            catch (UnauthorizedAccessException)
            {
                return Fail("the file could not be read: access denied", bytesSent, "", abort: true);
            }
        }

        /// <summary>Sends unheld chunks again after the backend rejected the whole file.</summary>
        private UploadResult Refill(long size, byte[] buffer)
        {
            // A fresh status query after the 409 shows which ranges the backend still lacks;
            // unlike the first query, any answer other than 200 here ends the run, without the
            // abort request.
            List<KeyValuePair<long, long>> have = new List<KeyValuePair<long, long>>();
            int code = WithRetries(() =>
            {
                int c = _transport.GetReceived(out List<KeyValuePair<long, long>> received);
                if (c == 200) have = received;
                return c;
            }, "status");
            if (Terminal(code, "status") is UploadResult aborted) return aborted;
            if (code != 200) return Fail("server status unavailable (HTTP " + code + ")", 0, "", abort: false);

            // Only unheld chunks are read and sent; no hashing is needed because the whole-file
            // hash is already known, and returning null lets Run retry completion.
            for (long offset = 0; offset < size; offset += _chunk)
            {
                int count = (int)Math.Min(_chunk, size - offset);
                if (FileUploadProtocol.Covered(have, offset, count)) continue;
                ReadExactly(offset, buffer, count);
                if (SendChunk(offset, size, buffer, count) is UploadResult stopped) return stopped;
            }
            return null;
        }

        /// <summary>Sends one chunk with its checksum; returns a terminal result or null (sent).</summary>
        private UploadResult SendChunk(long offset, long size, byte[] buffer, int count)
        {
            // The hash covers exactly count bytes, so a short last chunk is not hashed together
            // with stale bytes left in the reused buffer.
            string chunkSha;
            using (SHA256 sha256 = SHA256.Create())
            {
                chunkSha = FileUploadProtocol.Hex(sha256.ComputeHash(buffer, 0, count));
            }

            // The label carries the offset so retry log lines show which chunk failed, e.g. "chunk
            // 8388608: HTTP 503, retry 1 in 1000 ms".
            int code = WithRetries(() => _transport.PutChunk(offset, size, buffer, count, chunkSha), "chunk " + offset);
            if (code == 200) return null;
            // Terminal handles cancellation, a replaced token, a lost ticket and exhausted
            // retries; codes it passes on, such as 409, 413 and 507, are decided below.
            if (Terminal(code, "chunk " + offset) is UploadResult stopped) return stopped;

            // A terminal conflict means the two sides hold different bytes: the file changed
            // (or the backend holds a conflicting copy); never overwrite silently.
            if (code == 409) return Fail("server holds different bytes at offset " + offset + " (the file changed?)", offset, "", abort: true);
            // 413 and 507 fail without the abort request; these failures report the chunk offset,
            // the bytes before this chunk, in the BytesSent field.
            if (code == 413) return Fail("server refused the size (HTTP 413)", offset, "", abort: false);
            if (code == 507) return Fail("server storage is full (HTTP 507)", offset, "", abort: false);
            return Fail("server refused a chunk (HTTP " + code + ")", offset, "", abort: true);
        }

        /// <summary>The non-retryable verdicts of one response; null means "keep going".</summary>
        private UploadResult Terminal(int status, string what)
        {
            // Cancellation is tested before the status is read, because a cancelled request comes
            // back as 0, which would otherwise be reported as unreachable.
            if (status == 200) return null;
            if (_cancelled()) return new UploadResult(UploadOutcome.Cancelled, what + ": cancelled", 0, "");
            if (IsSuperseded(status)) return new UploadResult(UploadOutcome.Superseded, what + ": upload token replaced or rejected (HTTP " + status + ")", 0, "");
            // 404/410 mean the backend no longer knows the ticket: give up.
            if (status == 404 || status == 410) return Fail(what + ": upload ticket is unknown, expired or cancelled (HTTP " + status + ")", 0, "", abort: false);
            if (IsTransient(status))
            {
                return Fail(what + ": server unreachable after retries (HTTP " + status + ")", 0, "", abort: false);
            }
            // Any other status, e.g. 409, 413, 422 or 507, is left for the caller to judge.
            return null;
        }

        /// <summary>Runs a call with transient retries; returns the final status.</summary>
        private int WithRetries(Func<int> call, string what)
        {
            // Attempt 0 runs at once; attempts 1 to 6 each first wait BackoffMs[attempt - 1], so
            // up to seven calls and 1+2+4+8+15+30 = 60 s of waiting. Cancellation between attempts
            // returns the last transient code, which Terminal then reports as Cancelled.
            int code = 0;
            for (int attempt = 0; attempt <= BackoffMs.Length; attempt++)
            {
                if (attempt > 0)
                {
                    if (_cancelled()) return code;
                    _log(what + ": HTTP " + code + ", retry " + attempt + " in " + BackoffMs[attempt - 1] + " ms");
                    _sleep(BackoffMs[attempt - 1]);
                }
                try
                {
                    code = call();
                }
                catch
                {
                    // Transports report transport failures by status; this guard only keeps
                    // a bug in a test double or a late disposal from escaping the thread.
                    code = 0;
                }
                // The first non-transient code, 200 or a refusal, ends the loop; if all seven
                // calls are transient the last code is returned.
                if (!IsTransient(code)) return code;
            }
            return code;
        }

        private void ReadExactly(long offset, byte[] buffer, int count)
        {
            // A source read may return fewer bytes than asked, so reading repeats until count
            // bytes are in the buffer; a read of 0 or less first means the file is shorter than
            // its opening length, and the IOException becomes Failed in Run.
            int done = 0;
            while (done < count)
            {
                int read = _source.Read(offset + done, buffer, done, count - done);
                if (read <= 0) throw new IOException("unexpected end of file at " + (offset + done));
                done += read;
            }
        }

        /// <summary>
        /// Logs every failure; abort also sends an abort request, whose own exceptions are
        /// swallowed so they cannot replace the original message.
        /// </summary>
        private UploadResult Fail(string message, long sent, string sha, bool abort)
        {
            _log("upload failed: " + message);
            if (abort)
            {
                try { _transport.Abort(message); } catch { }
            }
            return new UploadResult(UploadOutcome.Failed, message, sent, sha);
        }
    }

    /// <summary>
    /// Fields of one upload command; ChunkSize defaults to the maximum chunk, and MaxBytes to 0,
    /// which Start and FileUploadCore treat as no limit.
    /// </summary>
    internal sealed class UploadCommand
    {
        internal string Path { get; set; } = "";
        internal string Ticket { get; set; } = "";
        internal string Token { get; set; } = "";
        internal string UploadPath { get; set; } = "";
        internal int ChunkSize { get; set; } = FileUploadProtocol.MaxChunkBytes;
        internal long MaxBytes { get; set; }

        /// <summary>
        /// Returns an empty string when valid, else the first problem found; the ticket is checked
        /// before the path is compared with it, so "/api/uploads/" plus that exact ticket is the
        /// only accepted path.
        /// </summary>
        internal string Validate()
        {
            if (!FileUploadProtocol.IsTicket(Ticket)) return "upload ticket is malformed";
            if (!FileUploadProtocol.IsToken(Token)) return "upload token is malformed";
            if (!string.Equals(UploadPath, FileUploadProtocol.UploadPathPrefix + Ticket, StringComparison.Ordinal)) return "upload path does not belong to the ticket";
            if (string.IsNullOrWhiteSpace(Path)) return "path is required";
            return "";
        }
    }

    /// <summary>
    /// Starts backend-initiated uploads: validates the command, opens the file under the
    /// TELVEREN output folder, and drives FileUploadCore on a dedicated background thread.
    /// </summary>
    internal static class FileUploader
    {
        /// <summary>
        /// One cancellation source per ticket with a transfer in progress; Start cancels and
        /// replaces an older entry, and Run removes only its own entry when it ends.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> Running =
            new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.Ordinal);

        /// <summary>
        /// One client shared by all uploads and created on first use; the 300 s timeout bounds each
        /// request, including a full 8 MiB chunk PUT.
        /// </summary>
        private static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(() => new HttpClient { Timeout = TimeSpan.FromSeconds(300) });

        /// <summary>TELVEREN output folder: \telveren_out under the OS temp root.</summary>
        internal static string OutputRoot()
        {
            // LongPath expands any 8.3 short name in the temp path before the folder name is
            // appended.
            return FileUploadProtocol.OutputRoot(LongPath(Path.GetTempPath()));
        }

        /// <summary>Validates a command and starts its background transfer.</summary>
        internal static Dictionary<string, object> Start(string backendUrl, UploadCommand command)
        {
            // Every refusal goes through Refused, which logs it and returns accepted = false with
            // the reason; nothing is registered or started until all checks pass.
            string problem = command.Validate();
            if (problem.Length > 0) return Refused(problem);

            Uri baseUri = UploadBase(backendUrl, command.UploadPath);
            if (baseUri == null) return Refused("backend address is not usable for uploads");

            // The real canonicalizer and link test are passed here, so short names are expanded
            // and junctions or symbolic links are refused.
            UploadPathDecision decision = UploadPathPolicy.Resolve(OutputRoot(), command.Path, LongPath, IsReparsePoint);
            if (!decision.Allowed) return Refused(decision.Reason);

            FileInfo info;
            try
            {
                info = new FileInfo(decision.FullPath);
                if (!info.Exists) return Refused("file not found: " + decision.FullPath);
            }
            catch (Exception ex)
            {
                return Refused("file could not be inspected: " + ex.GetType().Name);
            }
            // The refusal carries the size and a too_large flag; the core checks the same limit
            // again against the length seen when the file is opened.
            if (command.MaxBytes > 0 && info.Length > command.MaxBytes)
            {
                return Refused("file is " + info.Length + " bytes; the upload limit is " + command.MaxBytes, size: info.Length, tooLarge: true);
            }
            if (info.Length == 0) return Refused("file is empty");

            // A new command for the same ticket replaces the one still running.
            CancellationTokenSource cancel = new CancellationTokenSource();
            // The previous transfer is cancelled, not awaited; its thread stops through the cancel
            // checks and token, and its cleanup leaves the new entry in place because the value no
            // longer matches.
            if (Running.TryRemove(command.Ticket, out CancellationTokenSource previous))
            {
                try { previous.Cancel(); } catch { }
            }
            Running[command.Ticket] = cancel;

            string path = decision.FullPath;
            // A background thread never keeps the process alive; it gets the path from the policy
            // decision, not the raw command text.
            var thread = new Thread(() => Run(baseUri, command, path, cancel))
            {
                IsBackground = true,
                Name = "KUKI file upload",
                Priority = ThreadPriority.BelowNormal,
            };
            thread.Start();

            BridgeLog.Info("upload", "загрузка " + command.Ticket + ": " + info.Length + " байт, " + System.IO.Path.GetFileName(path));
            // resumed is true only when a transfer for the same ticket was still registered; size
            // and path describe what will be uploaded.
            return new Dictionary<string, object> { ["accepted"] = true, ["size"] = info.Length, ["path"] = path, ["resumed"] = previous != null };
        }

        private static Dictionary<string, object> Refused(string reason, long? size = null, bool tooLarge = false)
        {
            BridgeLog.Warn("upload", "команда отклонена: " + reason);
            var result = new Dictionary<string, object> { ["accepted"] = false, ["reason"] = reason };
            if (size.HasValue) result["size"] = size.Value;
            if (tooLarge) result["too_large"] = true;
            return result;
        }

        /// <summary>Builds the upload URL and applies the localhost rule: HTTP only to loopback.</summary>
        internal static Uri UploadBase(string backendUrl, string uploadPath)
        {
            // TrimEnd avoids a doubled slash before uploadPath, which begins with "/api/uploads/"
            // once Validate has passed.
            string text = (backendUrl ?? "").TrimEnd('/') + uploadPath;
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri uri)) return null;

            bool https = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            bool loopback = string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && uri.IsLoopback;
            return (https || loopback) ? uri : null;
        }

        private static void Run(Uri baseUri, UploadCommand command, string path, CancellationTokenSource cancel)
        {
            try
            {
                // Open retries through short lock conflicts; if cancelled during a wait it returns
                // null with an empty failure, which the first branch below reports as Cancelled.
                FileUploadSource source = Open(path, cancel.Token, out string failure);
                UploadResult result;
                try
                {
                    // The transport shares the cancellation token, so a newer command also cuts
                    // off a request already in flight.
                    var transport = new HttpUploadTransport(Http.Value, baseUri, command.Token, cancel.Token);
                    if (source == null && cancel.IsCancellationRequested)
                    {
                        // Superseded before the file could be opened: nothing to report as failed.
                        result = new UploadResult(UploadOutcome.Cancelled, "superseded by a newer command", 0, "");
                    }
                    else if (source == null)
                    {
                        // The backend is told why the file could not be opened; Abort itself skips
                        // the request if cancellation has already arrived.
                        try { transport.Abort(failure); } catch { }
                        result = new UploadResult(UploadOutcome.Failed, failure, 0, "");
                    }
                    else
                    {
                        // Backoff waits use the cancellation wait handle, so a newer command ends
                        // even a 30 s wait at once.
                        var core = new FileUploadCore(
                            transport,
                            source,
                            command.ChunkSize,
                            command.MaxBytes,
                            sleep: ms => cancel.Token.WaitHandle.WaitOne(ms),
                            cancelled: () => cancel.IsCancellationRequested,
                            log: line => BridgeLog.Info("upload", command.Ticket + ": " + line));
                        result = core.Run();
                    }
                }
                finally
                {
                    // Disposed even if the core throws, releasing the read handle that keeps
                    // writers out during the transfer.
                    source?.Dispose();
                }

                string summary = "загрузка " + command.Ticket + ": " + result.Outcome + " — " + result.Message + " (отправлено " + result.BytesSent + " байт)";
                // Only Completed logs at info level; Cancelled, Superseded and Failed all log as
                // warnings.
                if (result.Outcome == UploadOutcome.Completed) BridgeLog.Info("upload", summary); else BridgeLog.Warn("upload", summary);
            }
            catch (Exception ex)
            {
                // Any other exception is only logged, since an unhandled exception on this thread
                // would end the process.
                try { BridgeLog.Warn("upload", "загрузка " + command.Ticket + " упала: " + ex.GetType().Name); } catch { }
            }
            finally
            {
                try
                {
                    // The key-value overload removes the entry only if it still maps to this run's
                    // source, so a newer command's registration survives.
                    Running.TryRemove(new KeyValuePair<string, CancellationTokenSource>(command.Ticket, cancel));
                    cancel.Dispose();
                }
                catch { }
            }
        }

        /// <summary>Opens the file, retrying briefly: a writer may still own its last moments.</summary>
        private static FileUploadSource Open(string path, CancellationToken cancel, out string failure)
        {
            // Six tries in all: attempts 0 to 4 wait 2 s after an IOException and attempt 5 gives
            // up, so a lock lasting beyond about 10 s fails.
            failure = "";
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileUploadSource(path);
                }
                catch (FileNotFoundException)
                {
                    // FileNotFoundException and DirectoryNotFoundException derive from
                    // IOException, so their handlers sit before the general one and end at once
                    // instead of being retried as locks.
                    failure = "file was deleted before the upload started";
                    return null;
                }
                catch (DirectoryNotFoundException)
                {
                    failure = "file was deleted before the upload started (its folder is gone)";
                    return null;
                }
                catch (UnauthorizedAccessException)
                {
                    failure = "file cannot be read: access denied";
                    return null;
                }
                catch (IOException)
                {
                    if (attempt >= 5)
                    {
                        failure = "file is locked by another process (still being written?)";
                        return null;
                    }
                    // WaitOne returns true once cancellation is signalled, ending with null and an
                    // empty failure.
                    if (cancel.WaitHandle.WaitOne(2000)) return null;
                }
            }
        }

        // Win32 canonicalization of 8.3 short names.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathNameW(string shortPath, StringBuilder longPath, uint bufferLength);


        /// <summary>
        /// Expands 8.3 short names through GetLongPathNameW on Windows; elsewhere, for empty input,
        /// or when the call returns 0, the path comes back unchanged. If 1024 characters are too
        /// few the call returns the needed size, and a second call uses a buffer of that size.
        /// </summary>
        internal static string LongPath(string path)
        {
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || string.IsNullOrEmpty(path)) return path;
                var buffer = new StringBuilder(1024);
                uint length = GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
                if (length == 0) return path;
                if (length > buffer.Capacity)
                {
                    buffer = new StringBuilder((int)length);
                    length = GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
                    if (length == 0 || length > buffer.Capacity) return path;
                }
                return buffer.ToString();
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// A path that exists as neither file nor folder counts as no link, so a missing last
        /// component passes the policy and is caught by the existence check in Start.
        /// </summary>
        internal static bool IsReparsePoint(string path)
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return false;
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
    }

    /// <summary>
    /// A file opened for sequential upload. The identity captured at open time is what
    /// ChangedSinceOpen compares against: changing the file mid-transfer must end the upload.
    /// </summary>
    internal sealed class FileUploadSource : IUploadSource, IDisposable
    {
        private readonly FileStream _stream;
        private readonly string _path;
        private readonly long _length;
        private readonly DateTime _written;

        internal FileUploadSource(string path)
        {
            _path = path;
            _stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                // Other readers may keep the file open; writers may not.
                FileShare.Read,
                bufferSize: 1,
                FileOptions.SequentialScan);
            // Length comes from the open stream and stays fixed; FileUploadCore uses it as the
            // size of every request and of the completion.
            _length = _stream.Length;
            _written = File.GetLastWriteTimeUtc(path);
        }

        public long Length => _length;

        /// <summary>
        /// Each read seeks first, so chunks can be read in any order, as Refill does when it skips
        /// held ranges.
        /// </summary>
        public int Read(long offset, byte[] buffer, int bufferOffset, int count)
        {
            _stream.Seek(offset, SeekOrigin.Begin);
            return _stream.Read(buffer, bufferOffset, count);
        }

        public bool ChangedSinceOpen()
        {
            try
            {
                // A different length or a different last-write time counts as changed; a rewrite
                // that keeps the length but moves the timestamp is caught by the second test.
                return new FileInfo(_path).Length != _length || File.GetLastWriteTimeUtc(_path) != _written;
            }
            catch
            {
                // Losing the file counts as having changed.
                return true;
            }
        }

        public void Dispose() => _stream.Dispose();
    }

    /// <summary>HTTP chunk transport; every request carries its own upload token header.</summary>
    internal sealed class HttpUploadTransport : IUploadTransport
    {
        private readonly HttpClient _http;
        private readonly string _base;
        private readonly string _token;
        private readonly CancellationToken _cancel;

        internal HttpUploadTransport(HttpClient http, Uri baseUri, string token, CancellationToken cancel)
        {
            _http = http;
            // The trailing slash is removed so suffixes such as "/chunks" and "/complete" join
            // with exactly one slash; the status GET uses the base itself.
            _base = baseUri.AbsoluteUri.TrimEnd('/');
            _token = token;
            _cancel = cancel;
        }

        private HttpRequestMessage Request(HttpMethod method, string suffix)
        {
            var request = new HttpRequestMessage(method, _base + suffix);
            // AddWithoutValidation: the token is opaque and must not be reformatted.
            request.Headers.TryAddWithoutValidation(FileUploadProtocol.TokenHeader, _token);
            return request;
        }

        /// <summary>
        /// Blocks the upload thread on SendAsync; the read callback sees the response before
        /// disposal, and any exception, cancellation included, becomes status 0, which IsTransient
        /// treats as retryable.
        /// </summary>
        private int Send(HttpRequestMessage request, Action<HttpResponseMessage> read = null)
        {
            try
            {
                using (request)
                {
                    using (HttpResponseMessage response = _http.SendAsync(request, _cancel).GetAwaiter().GetResult())
                    {
                        read?.Invoke(response);
                        return (int)response.StatusCode;
                    }
                }
            }
            catch
            {
                // Timeouts, DNS, refused connections: all handled as "backend unreachable".
                return 0;
            }
        }

        public int PutChunk(long offset, long total, byte[] buffer, int count, string sha256Hex)
        {
            // Example: the third 8 MiB chunk of a 20 MiB file goes to
            // .../chunks?offset=16777216&total=20971520 with a 4 MiB body.
            var request = Request(HttpMethod.Put, "/chunks?offset=" + offset + "&total=" + total);
            request.Content = new ByteArrayContent(buffer, 0, count);
            request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
            request.Headers.TryAddWithoutValidation(FileUploadProtocol.ChunkShaHeader, sha256Hex);
            return Send(request);
        }

        public int GetReceived(out List<KeyValuePair<long, long>> ranges)
        {
            List<KeyValuePair<long, long>> found = new List<KeyValuePair<long, long>>();
            int code = Send(Request(HttpMethod.Get, ""), response =>
            {
                // Repeated header values are joined with commas, so ranges split over several
                // headers parse like one list; without the header the list stays empty but the
                // status is still returned.
                if (response.Headers.TryGetValues(FileUploadProtocol.ReceivedHeader, out IEnumerable<string> values))
                {
                    found = FileUploadProtocol.ParseRanges(string.Join(",", values));
                }
            });
            ranges = found;
            return code;
        }

        public int Complete(long size, string sha256Hex)
        {
            var request = Request(HttpMethod.Post, "/complete");
            // Body example: {"size":20971520,"sha256":"..."} with the 64-digit hex digest as the
            // string value.
            request.Content = new StringContent(
                "{\"size\":" + size + ",\"sha256\":" + FileUploadProtocol.JsonString(sha256Hex) + "}",
                System.Text.Encoding.UTF8,
                "application/json");
            return Send(request);
        }

        public void Abort(string reason)
        {
            // Best effort; skipped once the transfer is cancelled.
            if (_cancel.IsCancellationRequested) return;
            var request = Request(HttpMethod.Post, "/abort");
            // The reason is JSON-escaped, so quotes, backslashes or control characters in a
            // failure message still give a valid body.
            request.Content = new StringContent(
                "{\"reason\":" + FileUploadProtocol.JsonString(reason ?? "") + "}",
                System.Text.Encoding.UTF8,
                "application/json");
            Send(request);
        }
    }
}
