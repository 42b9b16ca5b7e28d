/*
 * Exercises the diagnostics path against a local HTTP receiver: startup uploading earlier crash
 * logs, live fatal reports, batched log shipping, and the BridgeLogShipperCore that the shipper
 * tests drive with a fake poster. Each test class owns a temp folder, and the crash tests point
 * local application data into it. Log files, the .uploaded and shipper marker files, and the
 * receiver's storage therefore all live there. The upload tests rely on the marker files: a marker
 * records how far a log was delivered, and a later pass must send nothing it already covers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Cyretec.Backend;
using SolbeRa.Diagnostics;

namespace Telveren.Tests;

public class BridgeStartTests : IDisposable
{
    /// <summary>
    /// Removed in Dispose, so each test starts with no logs, markers or receiver files.
    /// </summary>
    private readonly TempFolder _temp = new();

    public BridgeStartTests()
    {
        // BridgeLog and the uploaders find the log folder under local application data.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp.Path);
    }

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Binds loopback with port 0 so the OS picks a free port, reads that port and releases it. The
    /// crash-upload test also uses such a released port as a URL where nothing listens.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls the receiver's Received list every 50 ms for up to 200 tries, about 10 seconds,
    /// because uploads run in the background. It returns the first matching request, or fails the
    /// test with a TimeoutException.
    /// </summary>
    internal static ReceivedRequest WaitFor(DiagnosticsReceiver backend, Func<ReceivedRequest, bool> match)
    {
        for (int i = 0; i < 200; i++)
        {
            var found = backend.Received.FirstOrDefault(match);
            if (found != null) return found;
            Thread.Sleep(50);
        }
        throw new TimeoutException("the backend stand-in received no such request");
    }

    /// <summary>
    /// Builds one CRLF-terminated line in the tab-separated layout the shipped batch is checked
    /// against: timestamp, level, session id, source, then message. The fixed session and source
    /// values only fill those columns.
    /// </summary>
    private static string Line(string level, string message) =>
        "2026-12-13 10:00:00.000\t" + level + "\tabcd1234\ttest\t" + message + "\r\n";

    [Fact]
    public async Task StartUploadsAnEarlierFatalOnceAndDeliversNewFatalsLive()
    {
        string logDir = _temp.Sub("CYRETEC", "logs");
        // The file is named for the day before today, so at startup it stands for a log left by an
        // earlier session, holding one FATAL line.
        string earlier = Path.Combine(logDir, "bridge-" + DateTime.Now.AddDays(-1).ToString("yyyyMMdd") + ".log");
        File.WriteAllText(earlier, Line("INFO", "opened") + Line("FATAL", "earlier crash"));
        int port = FreePort();
        using var backend = new DiagnosticsReceiver(port, _temp.Sub("backend"));
        string url = "http://127.0.0.1:" + port;
        // The backend URL and device token reach the startup code only through these variables.
        // The token must come back as a bearer value in the Authorization header.
        Environment.SetEnvironmentVariable("CYRETEC_BACKEND_URL", url);
        Environment.SetEnvironmentVariable("CYRETEC_DEVICE_TOKEN", "device-token");

        // Startup must return Succeeded; the upload itself runs in the background, which is why
        // the test waits for it.
        var result = new SolbeRa.App().OnStartup(new UIControlledApplication(new ControlledApplication("2026")));

        Assert.Equal(Result.Succeeded, result);
        const string crash = "/api/diagnostics/crash";
        var upload = WaitFor(backend, r => r.Route == crash && r.Body.Contains("earlier crash"));
        Assert.Equal("crash-log", upload.Headers["X-Cyretec-Kind"]);
        Assert.Equal("2026", upload.Headers["X-Cyretec-Revit-Version"]);
        Assert.Equal("Bearer device-token", upload.Headers["Authorization"]);
        // Waits up to 5 seconds (100 × 50 ms) for the marker. The marker must hold the log's whole
        // length in characters, which here equals its byte count because both lines are ASCII.
        for (int i = 0; i < 100 && !File.Exists(earlier + ".uploaded"); i++) Thread.Sleep(50);
        Assert.Equal(File.ReadAllText(earlier).Length.ToString(), File.ReadAllText(earlier + ".uploaded"));

        // A FATAL written now is posted at once under the bridge-fatal kind. Nudge then makes the
        // shipper send the current log as a bridge-log batch, whose JSON text carries the line
        // with this session's id.
        BridgeLog.Fatal("exec", "live fault");
        var live = WaitFor(backend, r => r.Route == crash && r.Body.Contains("live fault"));
        Assert.Equal("bridge-fatal", live.Headers["X-Cyretec-Kind"]);
        BridgeLogShipper.Nudge();
        var batch = WaitFor(backend, r => r.Route == "/api/diagnostics/bridge-log" && r.Body.Contains("live fault"));
        Assert.Equal("bridge-log", batch.Headers["X-Cyretec-Kind"]);
        using var shipped = JsonDocument.Parse(batch.Body);
        Assert.Contains("\tFATAL\t" + BridgeLog.SessionId + "\texec\tlive fault", shipped.RootElement.GetProperty("text").GetString());

        // A second pending-upload pass must find the earlier log covered by its marker, so exactly
        // one crash post for it exists.
        await CrashUploader.UploadPendingAsync(url, "2026", "machine");
        Assert.Single(backend.Received, r => r.Route == crash && r.Body.Contains("earlier crash"));
    }

    [Fact]
    public async Task CrashUploadShipsTheTailAndMovesItsMarkerOnlyOnceAccepted()
    {
        string logDir = _temp.Sub("CYRETEC", "logs");
        string log = Path.Combine(logDir, "bridge-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        // Builds over 700,000 characters of INFO lines with Cyrillic text, so the UTF-8 file is
        // larger still, followed by a single FATAL line at the very end.
        var text = new StringBuilder();
        while (text.Length < 700_000) text.Append(Line("INFO", "работа идёт " + text.Length));
        text.Append(Line("FATAL", "final crash"));
        File.WriteAllText(log, text.ToString());
        // A second log with a FATAL whose write time is set five days back. It must be reported as
        // expired, with its age in days, rather than uploaded.
        string old = Path.Combine(logDir, "bridge-20200101.log");
        File.WriteAllText(old, Line("FATAL", "old crash"));
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-5));

        // The freshly released port has no listener, so this pass delivers nothing. No marker may
        // appear, which shows that markers move only after the backend accepts.
        await CrashUploader.UploadPendingAsync("http://127.0.0.1:" + FreePort(), "2026", "machine");
        Assert.False(File.Exists(log + ".uploaded"));
        Assert.False(File.Exists(old + ".uploaded"));

        int port = FreePort();
        using var backend = new DiagnosticsReceiver(port, _temp.Sub("backend"));
        string url = "http://127.0.0.1:" + port;
        await CrashUploader.UploadPendingAsync(url, "2026", "machine");
        // The posted text is the log's tail: it starts with a truncation notice, ends with the
        // FATAL line and weighs 600,000 to 640,000 UTF-8 bytes. trigger is a shorter tail of
        // 60,000 to 64,000 bytes ending with the same line.
        using var row = JsonDocument.Parse(WaitFor(backend, r => r.Body.Contains("final crash")).Body);
        string content = row.RootElement.GetProperty("text").GetString();
        string trigger = row.RootElement.GetProperty("trigger").GetString();
        Assert.StartsWith("[truncated]\r\n", content);
        Assert.EndsWith(Line("FATAL", "final crash"), content);
        Assert.InRange(Encoding.UTF8.GetByteCount(content), 600_000, 640_000);
        Assert.EndsWith(Line("FATAL", "final crash"), trigger);
        Assert.InRange(Encoding.UTF8.GetByteCount(trigger), 60_000, 64_000);
        var expired = WaitFor(backend, r => r.Body.Contains("crash-log-expired"));
        Assert.Contains("bridge-20200101.log; age=5d", expired.Body);

        // A FATAL on a line still being written is not counted until the line ends.
        File.AppendAllText(log, "2026-12-13 10:00:01.000\tFATAL\tabcd1234\ttest\thalf");
        // The receiver holds two requests so far, the crash upload and the expiry report. The
        // unfinished line adds none, and the marker still equals the character length written
        // before it.
        await CrashUploader.UploadPendingAsync(url, "2026", "machine");
        Assert.Equal(2, backend.Received.Count);
        Assert.Equal(text.Length.ToString(), File.ReadAllText(log + ".uploaded"));
    }
}

public class LogShipperTests : IDisposable
{
    private readonly TempFolder _temp = new();
    /// <summary>
    /// Every call the core makes to its poster, in order: file name, starting offset and text.
    /// </summary>
    private readonly List<(string File, long Offset, string Text)> _posts = new();
    /// <summary>
    /// The status code the fake poster returns. Tests switch it to stand for acceptance, a server
    /// error or a gone endpoint.
    /// </summary>
    private int _status = 200;

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Each call builds a new core on the same folder, so a second core sees only what the first
    /// left in marker files.
    /// </summary>
    private BridgeLogShipperCore Core() => new(_temp.Path, (file, offset, text) => { _posts.Add((file, offset, text)); return _status; });

    [Fact]
    public void ShipsCompleteLinesResumesFromItsMarkerRetriesOn5xxAndStopsOn410()
    {
        string log = Path.Combine(_temp.Path, "bridge-20261214.log");
        var core = Core();
        // Only the two complete lines (8 bytes) are shipped; the unterminated tail waits for its
        // newline.
        File.WriteAllText(log, "one\ntwo\nthr");
        Assert.Equal(ShipOutcome.Shipped, core.ShipOnce(DateTime.UtcNow));
        Assert.Equal(("bridge-20261214.log", 0L, "one\ntwo\n"), _posts.Single());

        File.AppendAllText(log, "ee\n");
        _status = 503;
        // A 503 gives RetryLater without moving the marker, so a brand-new core then ships the now
        // complete line from offset 8. The first core reports Nothing afterwards, showing it reads
        // progress from the marker instead of keeping it in memory.
        Assert.Equal(ShipOutcome.RetryLater, core.ShipOnce(DateTime.UtcNow));
        _status = 200;
        Assert.Equal(ShipOutcome.Shipped, Core().ShipOnce(DateTime.UtcNow));
        Assert.Equal(("bridge-20261214.log", 8L, "three\n"), _posts.Last());
        Assert.Equal(ShipOutcome.Nothing, core.ShipOnce(DateTime.UtcNow));

        File.AppendAllText(log, "four\n");
        _status = 410;
        // A 410 disables shipping and leaves the marker at 14, the length of the three delivered
        // lines (4 + 4 + 6), so the rejected line is not counted.
        Assert.Equal(ShipOutcome.Disabled, core.ShipOnce(DateTime.UtcNow));
        Assert.Equal(14, BridgeLogShipperCore.ReadMarker(log + BridgeLogShipperCore.MarkerSuffix));
    }

    [Fact]
    public void ARotatedLogShipsTheRestOfItsOldFileThenTheNewOneFromTheStart()
    {
        string log = Path.Combine(_temp.Path, "bridge-20261214.log");
        var core = Core();
        File.WriteAllText(log, "old-1\n");
        core.ShipOnce(DateTime.UtcNow);
        File.AppendAllText(log, "old-2\n");
        // Rotation: the file with an unshipped line is renamed to .1, and a new log takes the old
        // name.
        File.Move(log, log + ".1");
        File.WriteAllText(log, "new-1\n");

        // One pass ships the old file's remainder from offset 6 and then the new file from 0. The
        // marker then follows the new file, at its 6-byte length; Skip(1) drops the first,
        // pre-rotation post.
        Assert.Equal(ShipOutcome.Shipped, core.ShipOnce(DateTime.UtcNow));
        Assert.Equal(new[] { ("bridge-20261214.log.1", 6L, "old-2\n"), ("bridge-20261214.log", 0L, "new-1\n") }, _posts.Skip(1));
        Assert.Equal(6, BridgeLogShipperCore.ReadMarker(log + BridgeLogShipperCore.MarkerSuffix));

        // A remainder longer than one pass takes ships whole over several passes, then the new file.
        string rest = string.Concat(Enumerable.Repeat(new string('x', 1023) + "\n", 9 * 160));
        File.AppendAllText(log, rest);
        File.Move(log, log + ".1", true);
        File.WriteAllText(log, "new-2\n");
        _posts.Clear();
        while (core.ShipOnce(DateTime.UtcNow) == ShipOutcome.Shipped) { }
        Assert.Equal(rest, string.Concat(_posts.Where(p => p.File.EndsWith(".1")).Select(p => p.Text)));
        Assert.Equal(("bridge-20261214.log", 0L, "new-2\n"), _posts.Last());
    }
}
