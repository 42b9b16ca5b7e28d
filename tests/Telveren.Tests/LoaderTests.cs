using System.Text;
using Telveren.Revit.Loader;

namespace Telveren.Tests;

public class LoaderTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    // Stand-in bridge for the start test: records whether the startup sentinel was armed when it ran.
    private const string BridgeSource = @"
using System.IO;
namespace SolbeRa {
public class App {
    static string Base => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "".."", ""..""));
    public Autodesk.Revit.UI.Result OnStartup(Autodesk.Revit.UI.UIControlledApplication a) {
        File.WriteAllText(Path.Combine(Base, ""bridge-started""), File.Exists(Path.Combine(Base, ""startup.sentinel"")) ? ""armed"" : ""not armed"");
        return Autodesk.Revit.UI.Result.Succeeded;
    }
    public Autodesk.Revit.UI.Result OnShutdown(Autodesk.Revit.UI.UIControlledApplication a) {
        File.WriteAllText(Path.Combine(Base, ""bridge-stopped""), a.ControlledApplication.VersionNumber);
        return Autodesk.Revit.UI.Result.Succeeded;
    }
}}";

    private static byte[] CompileBridge()
    {
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
            .Concat(new[] { "RevitAPI.dll", "RevitAPIUI.dll" }.Select(f => Path.Combine(AppContext.BaseDirectory, f)))
            .ToArray();
        var result = JaltaVel.RoslynIsland.Compile(BridgeSource, references);
        Assert.Empty((string[])result[1]);
        return (byte[])result[0];
    }

    [Fact]
    public void HostStartsTheLoaderWhichStartsAStagedTrialAndWritesItsReceipt()
    {
        string addins = _temp.Sub("Addins", "2026");
        foreach (string file in new[] { "TelverenLoader.dll", "TelverenLoader.addin" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(addins, file));
        File.WriteAllBytes(Path.Combine(_temp.Sub("Addins", "2026", "active"), "SolbeRa.dll"), Bytes("legacy"));
        Payloads.Stage(Path.Combine(addins, "pending"), ("SolbeRa.dll", CompileBridge()));
        string data = _temp.Sub("data");

        var (exit, output) = Payloads.Run("RevitHost.dll", "\n",
            new Dictionary<string, string> { ["XDG_DATA_HOME"] = data }, addins);

        Assert.Equal(0, exit);
        Assert.Contains("Telveren.Revit.Loader.App OnStartup -> Succeeded", output);
        Assert.Contains("Telveren.Revit.Loader.App OnShutdown -> Succeeded", output);
        Assert.Equal("armed", File.ReadAllText(Path.Combine(addins, "bridge-started")));
        Assert.Equal("2026", File.ReadAllText(Path.Combine(addins, "bridge-stopped")));
        string version = UpdateLayout.ReadCurrentVersion(addins);
        Assert.StartsWith("m-", version);
        Assert.False(File.Exists(UpdateLayout.StartupSentinelPath(addins)));
        string log = File.ReadAllText(Path.Combine(data, "CYRETEC", "logs", "loader-2026.log"));
        Assert.Contains("bridge OnStartup -> Succeeded", log);
        Assert.Contains("LOADER_RECEIPT\tschema=1\tevent=startup_healthy\tupdate_outcome=AppliedAsTrial\tpayload_dir_id=" + version, log);
        Assert.Contains("\tprevious=@legacy\ttrial_remaining=1\t", log);
    }

    [Fact]
    public void PendingPackageIsVerifiedBeforeItBecomesATrial()
    {
        string baseDir = _temp.Path, pending = UpdateLayout.PendingDir(baseDir);
        File.WriteAllBytes(Path.Combine(_temp.Sub("active"), "SolbeRa.dll"), Bytes("legacy"));

        Payloads.Stage(pending, ("SolbeRa.dll", Bytes("v2")), ("ru/SolbeRa.resources.dll", Bytes("ru")));
        File.WriteAllText(Path.Combine(pending, "SolbeRa.dll"), "tampered");
        Assert.Equal(UpdateOutcome.RejectedPending, UpdateLayout.ApplyPendingUpdate(baseDir).Outcome);
        Assert.False(Directory.Exists(pending));

        Payloads.Stage(pending, ("SolbeRa.dll", Bytes("v2")));
        File.WriteAllText(Path.Combine(pending, "extra.dll"), "not attested");
        Assert.Equal(UpdateOutcome.RejectedPending, UpdateLayout.ApplyPendingUpdate(baseDir).Outcome);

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
        Assert.Equal(first.Version, second.PreviousVersion);
        return (first.Version, second.Version);
    }

    [Fact]
    public void AnArmedSentinelRollsBackToLastKnownGoodAndTheManifestIsRefusedAfterwards()
    {
        string baseDir = _temp.Path;
        var (good, trial) = BootstrapThenTrial();
        string payload = UpdateLayout.ResolvePayloadDir(baseDir);
        Assert.True(UpdateLayout.ArmStartupSentinel(baseDir, payload, out _));
        // The start dies here: nothing confirms it.

        var recovery = UpdateLayout.RecoverInterruptedTrial(baseDir);
        Assert.Equal(UpdateOutcome.RolledBack, recovery.Outcome);
        Assert.Equal(trial, recovery.Version);
        Assert.Equal(good, UpdateLayout.ReadCurrentVersion(baseDir));
        Assert.EndsWith(good, UpdateLayout.ResolvePayloadDir(baseDir));
        Assert.False(File.Exists(UpdateLayout.StartupSentinelPath(baseDir)));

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
        for (int remaining = 1; remaining >= 0; remaining--)
        {
            Assert.Equal(UpdateOutcome.NothingToDo, UpdateLayout.RecoverInterruptedTrial(baseDir).Outcome);
            string payload = UpdateLayout.ResolvePayloadDir(baseDir);
            Assert.True(UpdateLayout.ArmStartupSentinel(baseDir, payload, out _));
            Assert.Equal(good, UpdateLayout.ReadLastKnownGoodVersion(baseDir));
            Assert.Equal(remaining, UpdateLayout.ConfirmHealthyStartup(baseDir, payload));
        }
        Assert.Equal(trial, UpdateLayout.ReadLastKnownGoodVersion(baseDir));
        Assert.False(File.Exists(UpdateLayout.TrialFilePath(baseDir)));
    }

    [Fact]
    public void BindPolicyRefusesHostAssembliesAndKeepsItsTwoVersionArms()
    {
        string payload = Path.Combine(_temp.Path, "payload");
        string inside = Path.Combine(payload, "SolbeRa.dll");
        Assert.Equal("host-surface", AssemblyBindPolicy.MayServe("RevitAPIUI", inside, payload).Reason);
        Assert.Equal("host-surface", AssemblyBindPolicy.MayServe("autodesk.revit.ifc", inside, payload).Reason);
        Assert.True(AssemblyBindPolicy.MayServe("Microsoft.Web.WebView2.Core", inside, payload).Serve);
        Assert.Equal("foreign-requester",
            AssemblyBindPolicy.MayServe("Microsoft.Web.WebView2.Core", Path.Combine(_temp.Path, "payload2", "x.dll"), payload).Reason);
        Assert.True(AssemblyBindPolicy.MayServe("JaltaVel", null, payload).Serve);

        Version v1 = new(1, 0, 0, 0), v2 = new(2, 0, 0, 0);
        Assert.True(AssemblyBindPolicy.MayServeVersion(v1, v2).Serve);
        Assert.False(AssemblyBindPolicy.MayServeVersion(v2, v1).Serve);
        Assert.True(AssemblyBindPolicy.MayServeExactVersion(v1, new Version(1, 0, 0, 0)).Serve);
        Assert.False(AssemblyBindPolicy.MayServeExactVersion(v1, v2).Serve);
        Assert.False(AssemblyBindPolicy.MayServeExactVersion(v1, null).Serve);
    }
}
