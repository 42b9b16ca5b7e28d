/*
 * Loads a payload folder's bridge assembly by reflection and hands the host's startup and shutdown
 * calls to it. OnStartup runs a fixed sequence: log setup, trial recovery and pending-update
 * application through UpdateLayout, payload resolution, sentinel arming, stream unblocking, an
 * optional WebView2 preload, resolver install, then bridge activation and health confirmation. The
 * bridge instance and its OnShutdown method are kept in fields so OnShutdown can forward to them
 * later. ResolveFromActive serves dependency loads from the payload folder only after
 * AssemblyBindPolicy agrees, and each step writes to a per-version log through the static Log
 * helpers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Telveren.Revit.Loader
{
    // Тонкий плагин-загрузчик: восстанавливает/применяет обновление, выбирает активный payload,
    // грузит его через AppDomain.AssemblyResolve + Assembly.LoadFrom и передаёт старт bridge-приложению.
    public sealed class App : Autodesk.Revit.UI.IExternalApplication
    {
        /// <summary>
        /// The payload folder must contain this DLL, and the DLL must expose this fully qualified
        /// type with an OnStartup(UIControlledApplication) method.
        /// </summary>
        private const string BridgeDll = "SolbeRa.dll";
        private const string RealAppClass = "SolbeRa.App";

        /// <summary>
        /// Captured in OnStartup; both stay null if startup fails before activation, and OnShutdown
        /// then reports Succeeded without forwarding.
        /// </summary>
        private object _realApp;
        private System.Reflection.MethodInfo _onShutdown;

        /// <summary>
        /// Set by InitLog; null disables logging, and Log then silently drops every message.
        /// </summary>
        private static string _logPath;
        /// <summary>
        /// Used to delete the Zone.Identifier alternate data stream by path; the Win32 call reports
        /// failure through its return value, which UnblockDirectory ignores.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string name);

        // Granted bind surface = the active payload only. WebView2 assemblies are preloaded
        // BEFORE the resolver is installed. The loader NEVER serves platform assemblies
        // (AssemblyBindPolicy.NeverServePrefixes).
        public Autodesk.Revit.UI.Result OnStartup(Autodesk.Revit.UI.UIControlledApplication application)
        {
            // Any exception anywhere in the sequence ends in the catch below, which logs the
            // exception chain, shows a dialog and reports Failed.
            try
            {
                // The directory holding this loader assembly is the base for all update state:
                // pointers, trial file, sentinel and the versions folder.
                string manifestDir = Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(manifestDir)) return Autodesk.Revit.UI.Result.Failed;

                // Per app-version log.
                var revitVer = Path.GetFileName(manifestDir) ?? "unknown";

                // The folder name doubles as the host version label, e.g. a loader in ...\2024
                // logs to loader-2024.log; the same value later decides the WebView2 preload.
                InitLog(revitVer);
                Log("loader start, dir=" + manifestDir);

                // Recovery-first: an interrupted trial startup is recovered before a pending
                // update is applied.
                UpdateResult recovery = UpdateLayout.RecoverInterruptedTrial(manifestDir, Log);
                // Failed means recovery could not restore any rollback target, so nothing
                // trustworthy is left to load and startup stops here.
                if (recovery.Outcome == UpdateOutcome.Failed)
                {
                    LogFatal("loader could not establish a recoverable payload: " + recovery.Error);
                    Autodesk.Revit.UI.TaskDialog.Show("CYRETEC",
                        "CYRETEC could not establish a working payload after an interrupted update.\n\n" +
                        "Reinstall the plugin or contact support.\n\n" + recovery.Error);
                    return Autodesk.Revit.UI.Result.Failed;
                }
                // After a rollback the pending update is not applied in this start; the rollback
                // result stands in as the update outcome for the receipt.
                UpdateResult update = recovery.Outcome == UpdateOutcome.RolledBack
                    ? recovery
                    : UpdateLayout.ApplyPendingUpdate(manifestDir, Log);

                // Must run after recovery and update application, because both can rewrite
                // current.txt; the order tried is current, last-known-good, then the legacy
                // folder.
                string payloadDir = UpdateLayout.ResolvePayloadDir(manifestDir, Log);
                if (payloadDir == null)
                {
                    LogFatal("no usable current, last-known-good, or legacy payload");
                    Autodesk.Revit.UI.TaskDialog.Show("CYRETEC",
                        "CYRETEC payload not found. Reinstall the plugin or contact support.");
                    return Autodesk.Revit.UI.Result.Failed;
                }
                string sentinelError;
                // The sentinel is only written when the resolved folder is the open trial's
                // version; if this start dies before ConfirmHealthyStartup, the next start's
                // recovery finds it and rolls back.
                if (!UpdateLayout.ArmStartupSentinel(manifestDir, payloadDir, out sentinelError))
                {
                    LogFatal("could not arm startup sentinel: " + sentinelError);
                    return Autodesk.Revit.UI.Result.Failed;
                }

                // Mark-of-the-Web unblock.
                UnblockDirectory(payloadDir);

                // Предзагрузка WebView2 только для Ревита 2024+ (версия берётся из имени папки).
                int revitMajor;
                // The folder name must parse as an integer: '2025' gives 2025 and preloads, while
                // '2023' or a non-numeric name such as 'unknown' skips the preload.
                bool carriesOwnSignedCopy =
                    int.TryParse(revitVer, out revitMajor) && revitMajor >= 2024;
                if (carriesOwnSignedCopy)
                {
                    // Runs before the resolver is attached, so these loads come straight from the
                    // payload folder without passing through AssemblyBindPolicy.
                    PreloadWebView2(payloadDir);
                    Log("webview2 preload: выполнена (Ревит " + revitMajor + " несёт свою копию)");
                }
                else
                {
                    Log("webview2 preload: ПРОПУЩЕНА (Ревит " + revitVer + " своей копии не несёт — опережать некого)");
                }

                // The lambda captures payloadDir, so every later unresolved bind in the process is
                // checked against this one folder for the rest of the session; it is not detached
                // in OnShutdown.
                System.AppDomain.CurrentDomain.AssemblyResolve +=
                    (s, a) => ResolveFromActive(payloadDir, a);

                string bridgePath = Path.Combine(payloadDir, BridgeDll);
                if (!File.Exists(bridgePath))
                {
                    LogFatal("bridge missing: " + bridgePath);
                    Autodesk.Revit.UI.TaskDialog.Show("CYRETEC", "SolbeRa.dll not found.\nExpected: " + bridgePath);
                    return Autodesk.Revit.UI.Result.Failed;
                }

                // LoadFrom lets dependencies of the bridge that the runtime cannot find on its own
                // fall through to the resolver installed above.
                var bridgeAsm = System.Reflection.Assembly.LoadFrom(bridgePath);
                Type appType = bridgeAsm.GetType(RealAppClass);
                if (appType == null)
                {
                    LogFatal("class not found: " + RealAppClass);
                    Autodesk.Revit.UI.TaskDialog.Show("CYRETEC", "Class " + RealAppClass + " not found in bridge DLL.");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                // Needs a public parameterless constructor; Activator throws otherwise, which
                // lands in the outer catch.
                _realApp = Activator.CreateInstance(appType);
                if (_realApp == null)
                {
                    LogFatal("bridge App activation returned null");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                // Both methods are looked up by exact signature; a missing OnShutdown only leaves
                // shutdown unforwarded, while a missing OnStartup is fatal.
                var onStartup = appType.GetMethod("OnStartup",
                    new[] { typeof(Autodesk.Revit.UI.UIControlledApplication) });
                _onShutdown = appType.GetMethod("OnShutdown",
                    new[] { typeof(Autodesk.Revit.UI.UIControlledApplication) });

                if (onStartup == null)
                {
                    LogFatal("OnStartup method not found");
                    Autodesk.Revit.UI.TaskDialog.Show("CYRETEC", "OnStartup method not found.");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                // An exception thrown inside the bridge arrives wrapped in
                // TargetInvocationException; Flatten in the catch unwraps up to five inner levels
                // for the log.
                var invokeResult = onStartup.Invoke(_realApp, new object[] { application });
                // Any return that is not a Result, null included, is treated as failure.
                if (!(invokeResult is Autodesk.Revit.UI.Result r))
                {
                    LogFatal("bridge OnStartup returned no Autodesk.Revit.UI.Result");
                    return Autodesk.Revit.UI.Result.Failed;
                }

                Log("bridge OnStartup -> " + r);
                var identity = UpdateLayout.IdentifyPayload(payloadDir);
                // Only a Succeeded start counts toward confirming a trial; otherwise the remaining
                // count is read unchanged, so the receipt shows how many healthy starts are still
                // owed.
                int remaining = r == Autodesk.Revit.UI.Result.Succeeded
                    ? UpdateLayout.ConfirmHealthyStartup(manifestDir, payloadDir, Log)
                    : UpdateLayout.ReadTrialRemaining(manifestDir);
                // With the sentinel left in place, the next cold start's recovery treats this
                // trial as failed and rolls it back.
                if (r != Autodesk.Revit.UI.Result.Succeeded)
                    LogFatal("bridge startup returned " + r + "; trial sentinel remains armed");
                // trial_remaining here is 0 after confirmation or for a non-trial start, the owed
                // count otherwise, and -1 when confirmation threw.
                LogReceipt(r == Autodesk.Revit.UI.Result.Succeeded ? "startup_healthy" : "startup_failed",
                    update, identity, GetInformationalVersion(bridgeAsm), remaining);
                return r;
            }
            catch (Exception ex)
            {
                LogFatal("loader exception: " + Flatten(ex));
                // Showing the dialog can itself throw, so it is wrapped to keep the Failed return
                // reachable.
                try { Autodesk.Revit.UI.TaskDialog.Show("CYRETEC Loader Error", ex.Message); } catch { }
                return Autodesk.Revit.UI.Result.Failed;
            }
        }

        /// <summary>
        /// Forwards to the bridge when it was activated; an exception or a non-Result return is
        /// reported to the host as Succeeded.
        /// </summary>
        public Autodesk.Revit.UI.Result OnShutdown(Autodesk.Revit.UI.UIControlledApplication application)
        {
            try
            {
                if (_realApp != null && _onShutdown != null)
                {
                    var r = _onShutdown.Invoke(_realApp, new object[] { application });
                    if (r is Autodesk.Revit.UI.Result result)
                        return result;
                }
            }
            catch { }
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        // Network-delivered files may carry Zone.Identifier (MOTW): strip it best-effort.
        private static void UnblockDirectory(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // Recurses into subfolders, so culture folders and other nested files get the same
                // treatment.
                foreach (string f in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
                {
                    // Deleting the named stream 'file:Zone.Identifier' removes the mark but keeps
                    // the file; a file without the stream just makes DeleteFile return false.
                    try { DeleteFile(f + ":Zone.Identifier"); } catch { }
                }
            }
            catch { }
        }

        // Loads our WebView2 copies from the active payload first. Best-effort: a load
        // failure here is non-fatal.
        private static void PreloadWebView2(string activeDir)
        {
            // Only these three names are preloaded, and each is skipped when absent from the
            // payload folder.
            string[] targets = {
                "Microsoft.Web.WebView2.Core.dll",
                "Microsoft.Web.WebView2.WinForms.dll",
                "Microsoft.Web.WebView2.Wpf.dll"
            };
            foreach (var name in targets)
            {
                string path = Path.Combine(activeDir, name);
                if (!File.Exists(path))
                {
                    continue;
                }
                // A file that fails to load is skipped here; later binds for it go through
                // ResolveFromActive like any other request.
                try { System.Reflection.Assembly.LoadFrom(path); }
                catch { }
            }
        }

        /// <summary>
        /// Answers the AppDomain's AssemblyResolve event, where returning null means the name is
        /// not served here. Steps run in order: policy check on name and requester, then either the
        /// satellite lookup or the main-folder lookup, then a version check, and only then
        /// LoadFrom. Any exception also yields null.
        /// </summary>
        private static System.Reflection.Assembly ResolveFromActive(string activeDir, System.ResolveEventArgs args)
        {
            try
            {
                var asmName = new System.Reflection.AssemblyName(args.Name);
                string simple = asmName.Name;
                if (string.IsNullOrEmpty(simple)) return null;

                // Null for a dynamic, missing or unreadable requester, which switches the version
                // check to its exact-match arm below.
                string requesterLocation = SafeLocation(args.RequestingAssembly);
                var bindDecision = AssemblyBindPolicy.MayServe(simple, requesterLocation, activeDir);
                if (!bindDecision.Serve)
                {
                    LogBindRefusal(simple, bindDecision.Reason, requesterLocation);
                    return null;
                }

                // Satellites skip the version check and are looked up only under
                // activeDir\<culture>\, e.g. Foo.resources for culture 'ru' maps to
                // activeDir\ru\Foo.resources.dll; a request with no culture gets null.
                if (simple.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                {
                    // Satellite: try the requested culture's subdirectory only.
                    string culture = asmName.CultureName;
                    if (!string.IsNullOrEmpty(culture))
                    {
                        string satPath = Path.Combine(activeDir, culture, simple + ".dll");
                        if (File.Exists(satPath))
                            return System.Reflection.Assembly.LoadFrom(satPath);
                    }
                    return null;
                }

                string candidatePath = Path.Combine(activeDir, simple + ".dll");
                if (!File.Exists(candidatePath)) return null;
                // An unreadable candidate gives a null version, which a known requester accepts
                // and an unknown requester refuses.
                var candidateVersion = SafeVersion(candidatePath);
                var versionDecision = string.IsNullOrWhiteSpace(requesterLocation)
                    ? AssemblyBindPolicy.MayServeExactVersion(asmName.Version, candidateVersion)
                    : AssemblyBindPolicy.MayServeVersion(asmName.Version, candidateVersion);
                if (!versionDecision.Serve)
                {
                    LogBindRefusal(simple, versionDecision.Reason, requesterLocation);
                    return null;
                }
                return System.Reflection.Assembly.LoadFrom(candidatePath);
            }
            catch { }
            return null;
        }

        private const int MaxBindRefusalsLogged = 50;
        /// <summary>
        /// Shared by every resolver call in the session and only ever incremented.
        /// </summary>
        private static int _bindRefusalsLogged;

        // Redaction: simple name + reason + requester file name only; capped per session.
        private static void LogBindRefusal(string simple, string reason, string requester)
        {
            // Interlocked keeps the count exact when binds resolve on several threads, so the cap
            // notice appears once: the 51st refusal writes the notice and later ones write
            // nothing.
            int count = Interlocked.Increment(ref _bindRefusalsLogged);
            if (count > MaxBindRefusalsLogged)
            {
                // Signal once that the log is now silent for this session.
                if (count == MaxBindRefusalsLogged + 1)
                    Log("bind refusals reached the cap of " + MaxBindRefusalsLogged + " for this session; further refusals stay silent");
                return;
            }
            Log("bind refused: name=" + simple + " reason=" + reason
                + " requester=" + (string.IsNullOrEmpty(requester) ? "<unknown>" : Path.GetFileName(requester)));
        }

        /// <summary>
        /// Dynamic assemblies have no file location, and reading Location can throw; both cases
        /// give null, which the policy treats as an unknown requester.
        /// </summary>
        private static string SafeLocation(System.Reflection.Assembly assembly)
        {
            if (assembly == null) return null;
            try { return assembly.IsDynamic ? null : assembly.Location; }
            catch { return null; }
        }

        /// <summary>
        /// Reads AssemblyVersion from the file's metadata without loading it into the domain; a
        /// missing or non-assembly file gives null.
        /// </summary>
        private static Version SafeVersion(string path)
        {
            try { return System.Reflection.AssemblyName.GetAssemblyName(path).Version; }
            catch { return null; }
        }

        /// <summary>
        /// Logs go under the user's local application data; a file over 512 KB (524288 bytes) is
        /// deleted at startup so it restarts from empty. Any failure leaves logging disabled.
        /// </summary>
        private static void InitLog(string revitVer)
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CYRETEC", "logs");
                Directory.CreateDirectory(dir);
                _logPath = Path.Combine(dir, "loader-" + revitVer + ".log");
                var fi = new FileInfo(_logPath);
                if (fi.Exists && fi.Length > 512 * 1024) fi.Delete();
            }
            catch { _logPath = null; }
        }

        private static void Log(string message)
        {
            try
            {
                if (_logPath == null) return;
                // Timestamps use local time with milliseconds, one tab-separated line per message.
                File.AppendAllText(_logPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + message + "\r\n");
            }
            catch { }
        }

        private static void LogFatal(string message)
        {
            Log("FATAL\t" + message);
        }

        // Fixed scalar ids only — never paths, credentials, URLs, errors or logs.
        private static void LogReceipt(string eventName, UpdateResult update,
            PayloadIdentity identity, string assemblyVersion, int trialRemaining)
        {
            // One tab-separated line of key=value pairs; each string value passes through
            // ReceiptValue so an embedded tab or line break cannot split the record.
            Log("LOADER_RECEIPT\tschema=1\tevent=" + ReceiptValue(eventName)
                + "\tupdate_outcome=" + update.Outcome
                + "\tpayload_dir_id=" + ReceiptValue(identity.Version)
                + "\tassembly_version=" + ReceiptValue(assemblyVersion)
                + "\tbridge_sha256=" + ReceiptValue(identity.BridgeSha256)
                + "\tmanifest_sha256=" + ReceiptValue(identity.ManifestSha256)
                + "\tprevious=" + ReceiptValue(update.PreviousVersion ?? "")
                + "\ttrial_remaining=" + trialRemaining
                + "\tsuperseded=" + ReceiptValue(update.SupersededVersion ?? ""));
        }

        /// <summary>
        /// Replaces tabs, carriage returns and line feeds with spaces and maps null to empty,
        /// keeping each receipt on a single line.
        /// </summary>
        private static string ReceiptValue(string value) => (value ?? "")
            .Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

        /// <summary>
        /// Prefers the informational version string, then the numeric assembly version, then an
        /// empty string.
        /// </summary>
        private static string GetInformationalVersion(System.Reflection.Assembly assembly)
        {
            try
            {
                var attr = System.Attribute.GetCustomAttribute(
                    assembly,
                    typeof(System.Reflection.AssemblyInformationalVersionAttribute))
                    as System.Reflection.AssemblyInformationalVersionAttribute;
                return !string.IsNullOrEmpty(attr?.InformationalVersion)
                    ? attr.InformationalVersion
                    : assembly.GetName().Version?.ToString() ?? "";
            }
            catch { return assembly.GetName().Version?.ToString() ?? ""; }
        }

        /// <summary>
        /// Produces e.g. 'TargetInvocationException: msg &lt;- FileNotFoundException: msg'; depth++
        /// &lt; 5 admits at most five inner exceptions after the outer one.
        /// </summary>
        private static string Flatten(Exception ex)
        {
            string result = ex.GetType().Name + ": " + ex.Message;
            var inner = ex.InnerException;
            int depth = 0;
            while (inner != null && depth++ < 5)
            {
                result += " <- " + inner.GetType().Name + ": " + inner.Message;
                inner = inner.InnerException;
            }
            return result;
        }
    }
}
