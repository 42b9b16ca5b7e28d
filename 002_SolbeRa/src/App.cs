using System;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using SolbeRa.Diagnostics;
using SolbeRa.Execution;
using SolbeRa.Rendering;

namespace SolbeRa
{
    /// <summary>
    /// The bridge's start. The loader (TelverenLoader) finds this class by name in SolbeRa.dll and
    /// hands it Revit's start and shutdown.
    /// </summary>
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                string revitVersion = application.ControlledApplication.VersionNumber ?? "";
                string backendUrl = Setting("CYRETEC_BACKEND_URL");
                string deviceToken = Setting("CYRETEC_DEVICE_TOKEN");
                string machineId = Environment.MachineName;
                BridgeLog.Info("startup", "SolbeRa " + DataExporter.BridgeVersion + " starting in Revit " + revitVersion);

                // Every FATAL line also goes out live, as one crash row.
                BridgeLog.SetFatalSink((area, text) =>
                    _ = CrashUploader.PostImmediateAsync(backendUrl, revitVersion, machineId, "bridge-fatal", area + ": " + text, deviceToken));
                // FATAL lines left by earlier sessions; off the UI thread, as it reads the log files.
                _ = Task.Run(() => CrashUploader.UploadPendingAsync(backendUrl, revitVersion, machineId, deviceToken));
                BridgeLogShipper.Start(backendUrl, revitVersion, machineId, deviceToken);
                // The island's cold start is paid in the background, so the first real compile runs warm.
                _ = Task.Run(RoslynIslandLoader.Warm);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                BridgeLog.Fatal("startup", "bridge start failed", ex);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            BridgeLog.Info("shutdown", "SolbeRa stopping");
            return Result.Succeeded;
        }

        // Settings come from the environment; an unset one is empty.
        private static string Setting(string name) => Environment.GetEnvironmentVariable(name) ?? "";
    }
}
