/*
 * Tests the update loader. A pending payload folder is checked against its manifest before it
 * becomes a trial version. A trial whose start armed the sentinel but was never confirmed is
 * rolled back to last-known-good at the next recovery, and two confirmed healthy starts promote
 * the trial. The first test drives this end to end through the RevitHost program, run twice with a
 * data folder for logs; the others call UpdateLayout directly on the test's temp folder.
 * Payloads.Stage always writes a matching manifest, so a test breaks it by editing or adding files
 * after staging. The last test checks which assembly names and versions the bind policy may serve.
 */
using System.Text;
using Telveren.Revit.Loader;

namespace Telveren.Tests;

public class LoaderTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own base folder.
    /// </summary>
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void HostStartsTheLoaderWhichRecoversATrialThatNeverStartedAndStartsTheBridge()
    {
        // The loader and its add-in manifest go under Addins/2026, and that folder name reappears
        // in loader-2026.log and in the bridge's start message.
        string addins = _temp.Sub("Addins", "2026");
        foreach (string file in new[] { "TelverenLoader.dll", "TelverenLoader.addin" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(addins, file));
        // The working bridge sits in active, which the receipt later names as payload_dir_id once
        // the trial is rolled back.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "SolbeRa.dll"), Path.Combine(_temp.Sub("Addins", "2026", "active"), "SolbeRa.dll"));
        // A staged update whose bridge cannot even load: the start must fail with its sentinel armed.
        Payloads.Stage(Path.Combine(addins, "pending"), ("SolbeRa.dll", Bytes("not an assembly")));
        string data = _temp.Sub("data");
        var environment = new Dictionary<string, string> { ["XDG_DATA_HOME"] = data, ["CYRETEC_BACKEND_URL"] = "" };

        // First run: the host gets one newline on stdin and the addins folder as its argument. The
        // staged bridge is not an assembly, so startup fails and leaves the trial recorded and the
        // sentinel on disk.
        var (_, first) = Payloads.Run("RevitHost.dll", "\n", environment, addins);
        Assert.Contains("Telveren.Revit.Loader.App OnStartup -> Failed", first);
        // Trial version ids start with m-; this one is kept to match the rollback line in the log.
        string trial = UpdateLayout.ReadCurrentVersion(addins);
        Assert.StartsWith("m-", trial);
        Assert.True(File.Exists(UpdateLayout.StartupSentinelPath(addins)));

        // Second run with the same environment: recovery finds the armed sentinel and rolls back,
        // and the legacy bridge then starts and stops.
        var (exit, second) = Payloads.Run("RevitHost.dll", "\n", environment, addins);
        Assert.Equal(0, exit);
        Assert.Contains("Telveren.Revit.Loader.App OnStartup -> Succeeded", second);
        Assert.Contains("Telveren.Revit.Loader.App OnShutdown -> Succeeded", second);
        // Rolling back to @legacy leaves no current version recorded, and the receipt shows the
        // payload then comes from active.
        Assert.Null(UpdateLayout.ReadCurrentVersion(addins));
        // XDG_DATA_HOME points the data root at the test's data folder, so both runs write their
        // logs below it.
        string logs = Path.Combine(data, "CYRETEC", "logs");
        string log = File.ReadAllText(Path.Combine(logs, "loader-2026.log"));
        Assert.Contains("FATAL\ttrial startup interrupted; rolled back " + trial + " -> @legacy", log);
        Assert.Contains("bridge OnStartup -> Succeeded", log);
        // The receipt is a line of tab-separated key=value fields; the trailing tab pins the
        // value, so payload_dir_id=active2 would not match.
        Assert.Contains("LOADER_RECEIPT\tschema=1\tevent=startup_healthy\tupdate_outcome=RolledBack\tpayload_dir_id=active\t", log);
        Assert.Contains("\tprevious=@legacy\ttrial_remaining=0\t", log);
        // Single demands exactly one bridge log across both runs, so the bridge that failed to
        // load produced none.
        string bridgeLog = File.ReadAllText(Directory.GetFiles(logs, "bridge-*.log").Single());
        Assert.Contains("starting in Revit 2026", bridgeLog);
        Assert.Contains("SolbeRa stopping", bridgeLog);
    }

    [Fact]
    public void PendingPackageIsVerifiedBeforeItBecomesATrial()
    {
        // A legacy bridge in active stands as the version any accepted trial replaces.
        string baseDir = _temp.Path, pending = UpdateLayout.PendingDir(baseDir);
        File.WriteAllBytes(Path.Combine(_temp.Sub("active"), "SolbeRa.dll"), Bytes("legacy"));

        // Case one: a file's content changes after staging, so its hash no longer matches the
        // manifest. Rejection also deletes the pending folder.
        Payloads.Stage(pending, ("SolbeRa.dll", Bytes("v2")), ("ru/SolbeRa.resources.dll", Bytes("ru")));
        File.WriteAllText(Path.Combine(pending, "SolbeRa.dll"), "tampered");
        Assert.Equal(UpdateOutcome.RejectedPending, UpdateLayout.ApplyPendingUpdate(baseDir).Outcome);
        Assert.False(Directory.Exists(pending));

        // Case two: every listed file matches, but an extra unlisted file is present, and that is
        // refused too.
        Payloads.Stage(pending, ("SolbeRa.dll", Bytes("v2")));
        File.WriteAllText(Path.Combine(pending, "extra.dll"), "not attested");
        Assert.Equal(UpdateOutcome.RejectedPending, UpdateLayout.ApplyPendingUpdate(baseDir).Outcome);

        // Case three: a clean staging with a nested resource file becomes a trial over @legacy,
        // with two healthy starts left before it is confirmed.
        Payloads.Stage(pending, ("SolbeRa.dll", Bytes("v2")), ("ru/SolbeRa.resources.dll", Bytes("ru")));
        var trial = UpdateLayout.ApplyPendingUpdate(baseDir);
        Assert.Equal(UpdateOutcome.AppliedAsTrial, trial.Outcome);
        Assert.Equal("@legacy", trial.PreviousVersion);
        Assert.Equal(trial.Version, UpdateLayout.ReadCurrentVersion(baseDir));
        Assert.Equal(2, UpdateLayout.ReadTrialRemaining(baseDir));
        Assert.Equal(Path.Combine(UpdateLayout.VersionsRoot(baseDir), trial.Version), UpdateLayout.ResolvePayloadDir(baseDir));
    }

    // First payload on the device becomes last-known-good; the second opens a trial over it.
    private (string Good, string Trial) BootstrapThenTrial()
    {
        string baseDir = _temp.Path;
        Payloads.Stage(UpdateLayout.PendingDir(baseDir), ("SolbeRa.dll", Bytes("v1")));
        var first = UpdateLayout.ApplyPendingUpdate(baseDir);
        Assert.Equal(UpdateOutcome.Bootstrapped, first.Outcome);
        Payloads.Stage(UpdateLayout.PendingDir(baseDir), ("SolbeRa.dll", Bytes("v2")));
        var second = UpdateLayout.ApplyPendingUpdate(baseDir);
        Assert.Equal(UpdateOutcome.AppliedAsTrial, second.Outcome);
        // The trial records the bootstrapped version as the one it would roll back to.
        Assert.Equal(first.Version, second.PreviousVersion);
        return (first.Version, second.Version);
    }

    [Fact]
    public void AnArmedSentinelRollsBackToLastKnownGoodAndTheManifestIsRefusedAfterwards()
    {
        string baseDir = _temp.Path;
        var (good, trial) = BootstrapThenTrial();
        // Arming marks a start of this payload. With no ConfirmHealthyStartup afterwards, the next
        // recovery treats that start as failed.
        string payload = UpdateLayout.ResolvePayloadDir(baseDir);
        Assert.True(UpdateLayout.ArmStartupSentinel(baseDir, payload, out _));
        // The start dies here: nothing confirms it.

        var recovery = UpdateLayout.RecoverInterruptedTrial(baseDir);
        // Recovery reports the abandoned trial as Version, restores the bootstrapped version as
        // current and removes the sentinel.
        Assert.Equal(UpdateOutcome.RolledBack, recovery.Outcome);
        Assert.Equal(trial, recovery.Version);
        Assert.Equal(good, UpdateLayout.ReadCurrentVersion(baseDir));
        Assert.EndsWith(good, UpdateLayout.ResolvePayloadDir(baseDir));
        Assert.False(File.Exists(UpdateLayout.StartupSentinelPath(baseDir)));

        // Restaging identical v2 content is refused as previously failed, so a version whose start
        // died once is not tried again.
        Payloads.Stage(UpdateLayout.PendingDir(baseDir), ("SolbeRa.dll", Bytes("v2")));
        var again = UpdateLayout.ApplyPendingUpdate(baseDir);
        Assert.Equal(UpdateOutcome.RejectedPending, again.Outcome);
        Assert.Contains("previously failed", again.Error);
    }

    [Fact]
    public void TwoHealthyStartsConfirmTheTrialAsLastKnownGood()
    {
        string baseDir = _temp.Path;
        var (good, trial) = BootstrapThenTrial();
        // Each pass is one start. Recovery finds nothing to do because the previous start was
        // confirmed, the sentinel is armed, and confirmation returns the trial starts left: 1 and
        // then 0, counting down from the 2 set when the trial was applied.
        for (int remaining = 1; remaining >= 0; remaining--)
        {
            Assert.Equal(UpdateOutcome.NothingToDo, UpdateLayout.RecoverInterruptedTrial(baseDir).Outcome);
            string payload = UpdateLayout.ResolvePayloadDir(baseDir);
            Assert.True(UpdateLayout.ArmStartupSentinel(baseDir, payload, out _));
            // Until the count reaches zero, the bootstrapped version stays last-known-good.
            Assert.Equal(good, UpdateLayout.ReadLastKnownGoodVersion(baseDir));
            Assert.Equal(remaining, UpdateLayout.ConfirmHealthyStartup(baseDir, payload));
        }
        // After the second confirmation the trial becomes last-known-good and its trial file is
        // deleted.
        Assert.Equal(trial, UpdateLayout.ReadLastKnownGoodVersion(baseDir));
        Assert.False(File.Exists(UpdateLayout.TrialFilePath(baseDir)));
    }

    [Fact]
    public void BindPolicyRefusesHostAssembliesAndKeepsItsTwoVersionArms()
    {
        // A requesting assembly inside the payload folder stands for a load request made by the
        // bridge.
        string payload = Path.Combine(_temp.Path, "payload");
        string inside = Path.Combine(payload, "SolbeRa.dll");
        // Revit API names are refused as host-surface; the lowercase ifc name is refused as well.
        Assert.Equal("host-surface", AssemblyBindPolicy.MayServe("RevitAPIUI", inside, payload).Reason);
        Assert.Equal("host-surface", AssemblyBindPolicy.MayServe("autodesk.revit.ifc", inside, payload).Reason);
        Assert.True(AssemblyBindPolicy.MayServe("Microsoft.Web.WebView2.Core", inside, payload).Serve);
        // payload2 begins with the same characters as payload but is a different folder, and a
        // requester there is refused as foreign-requester.
        Assert.Equal("foreign-requester",
            AssemblyBindPolicy.MayServe("Microsoft.Web.WebView2.Core", Path.Combine(_temp.Path, "payload2", "x.dll"), payload).Reason);
        // A null requester path is served.
        Assert.True(AssemblyBindPolicy.MayServe("JaltaVel", null, payload).Serve);

        // MayServeVersion serves (v1, v2) and refuses (v2, v1), so argument order matters.
        // MayServeExactVersion serves only equal versions and refuses null as the second argument.
        Version v1 = new(1, 0, 0, 0), v2 = new(2, 0, 0, 0);
        Assert.True(AssemblyBindPolicy.MayServeVersion(v1, v2).Serve);
        Assert.False(AssemblyBindPolicy.MayServeVersion(v2, v1).Serve);
        Assert.True(AssemblyBindPolicy.MayServeExactVersion(v1, new Version(1, 0, 0, 0)).Serve);
        Assert.False(AssemblyBindPolicy.MayServeExactVersion(v1, v2).Serve);
        Assert.False(AssemblyBindPolicy.MayServeExactVersion(v1, null).Serve);
    }
}
