using System;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using SolbeRa.Diagnostics;
using SolbeRa.Execution;
using SolbeRa.IFC.Common;
using SolbeRa.Rendering;
using SolbeRa.UI;

namespace SolbeRa
{
    /// <summary>
    /// The bridge's start. The loader (TelverenLoader) finds this class by name in SolbeRa.dll and
    /// hands it Revit's start and shutdown.
    /// </summary>
    public class App : IExternalApplication
    {
        // The session's settings, read at start; the DRANEVIK panel uses them too.
        internal static string RevitVersion { get; private set; } = "";
        internal static string BackendUrl { get; private set; } = "";
        internal static string DeviceToken { get; private set; } = "";
        internal static string MachineId { get; private set; } = "";

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                RevitVersion = application.ControlledApplication.VersionNumber ?? "";
                BackendUrl = Setting("CYRETEC_BACKEND_URL");
                DeviceToken = Setting("CYRETEC_DEVICE_TOKEN");
                MachineId = Environment.MachineName;
                BridgeLog.Info("startup", "SolbeRa " + DataExporter.BridgeVersion + " starting in Revit " + RevitVersion);

                // Every FATAL line also goes out live, as one crash row.
                BridgeLog.SetFatalSink((area, text) =>
                    _ = CrashUploader.PostImmediateAsync(BackendUrl, RevitVersion, MachineId, "bridge-fatal", area + ": " + text, DeviceToken));
                // FATAL lines left by earlier sessions; off the UI thread, as it reads the log files.
                _ = Task.Run(() => CrashUploader.UploadPendingAsync(BackendUrl, RevitVersion, MachineId, DeviceToken));
                BridgeLogShipper.Start(BackendUrl, RevitVersion, MachineId, DeviceToken);
                // The island's cold start is paid in the background, so the first real compile runs warm.
                _ = Task.Run(RoslynIslandLoader.Warm);

                IFCCommandHub.Start(message => DranevikPanel.Send(message));
                // The buttons come last. Without them the diagnostics and the hub still serve, so a
                // ribbon that cannot be drawn is logged FATAL and the start goes on.
                try { IFCRibbon.Register(application); }
                catch (Exception ex) { BridgeLog.Fatal("startup", "ribbon not registered", ex); }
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

        /// <summary>
        /// The chat button's icon: a white T on a rounded blue square, drawn at the given size.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapSource CreateTelverenIcon(int size)
        {
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1F, 0x4E, 0x9A));
                dc.DrawRoundedRectangle(brush, null, new System.Windows.Rect(0, 0, size, size), size / 5.0, size / 5.0);
                var letter = new System.Windows.Media.FormattedText("T", System.Globalization.CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), size * 0.7,
                    System.Windows.Media.Brushes.White, 1.0);
                dc.DrawText(letter, new System.Windows.Point((size - letter.Width) / 2, (size - letter.Height) / 2));
            }
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        // Settings come from the environment; an unset one is empty.
        private static string Setting(string name) => Environment.GetEnvironmentVariable(name) ?? "";
    }
}
