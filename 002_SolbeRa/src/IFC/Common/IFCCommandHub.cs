using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolbeRa.Diagnostics;
using SolbeRa.IFC.Exporters;
using SolbeRa.IFC.Extraction;
using SolbeRa.IFC.Fixers;

namespace SolbeRa.IFC.Common
{
    /// <summary>
    /// The IFC buttons' dispatcher. A button only records its action and raises the one external
    /// event; Revit then runs the action on its own thread through IFCExternalEventHandler.
    /// The panel's bridge keeps DRANEVIK's last fix and export requests here.
    /// </summary>
    public sealed class IFCCommandHub
    {
        private const string DialogTitle = "TELVEREN IFC";

        private readonly IFCExternalEventHandler _handler;
        private readonly ExternalEvent _event;
        private readonly Action<IFCMessageBase> _toDranevik;
        private IFCFixRequest? _lastFix;
        private IFCExportRequest? _lastExport;

        private IFCCommandHub(Action<IFCMessageBase> toDranevik)
        {
            _toDranevik = toDranevik;
            _handler = new IFCExternalEventHandler(this);
            _event = ExternalEvent.Create(_handler);
        }

        public static IFCCommandHub? Instance { get; private set; }

        /// <summary>
        /// Created once by App.OnStartup; toDranevik hands a message to the DRANEVIK panel, opening
        /// it when it is closed.
        /// </summary>
        internal static IFCCommandHub Start(Action<IFCMessageBase> toDranevik) => Instance = new IFCCommandHub(toDranevik);

        public void RequestValidate(UIApplication app) => Request(IFCAction.Validate);
        public void RequestFix(UIApplication app) => Request(IFCAction.Fix);
        public void RequestExport(UIApplication app) => Request(IFCAction.Export);

        private void Request(IFCAction action)
        {
            _handler.PendingAction = action;
            _event.Raise();
        }

        internal void Keep(IFCFixRequest request) => _lastFix = request;
        internal void Keep(IFCExportRequest request) => _lastExport = request;

        internal void ExecuteValidate(UIApplication app) => Run(app, "validate", doc =>
        {
            var snapshot = new IFCDataExtractor().ExtractFull(doc);
            _toDranevik(new IFCValidateRequest { Snapshot = snapshot });
        });

        internal void ExecuteFix(UIApplication app) => Run(app, "fix", doc =>
        {
            var commands = _lastFix?.Commands;
            if (commands is null || commands.Count == 0)
            {
                TaskDialog.Show(DialogTitle, "DRANEVIK ещё не прислал исправлений.");
                return;
            }
            var fixer = new StructuredFixer(new SharedParameterCreator(), new PropertyValueSetter(), new CoordinatesAdjuster());
            var results = commands.Select(command => fixer.Apply(doc, command)).ToList();
            TaskDialog.Show(DialogTitle, $"Исправлено {results.Count(r => r.Success)} из {results.Count}:\n" + string.Join("\n",
                results.Select(r => (r.Success ? "✔ " : "✘ ") + r.TransactionName + (r.Success ? "" : " — " + r.ErrorMessage))));
        });

        internal void ExecuteExport(UIApplication app) => Run(app, "export", doc =>
        {
            var folder = Path.Combine(
                string.IsNullOrEmpty(doc.PathName)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                    : Path.GetDirectoryName(doc.PathName)!,
                "IFC");
            var result = new IFCExporter(new IFCZipPackager()).ExportForAGR(doc, folder, _lastExport?.Options ?? new ExportOptions());
            TaskDialog.Show(DialogTitle, result.Success
                ? "Экспорт готов: " + (result.ZipFilePath ?? result.IfcFilePath)
                : result.ErrorMessage ?? "Экспорт не выполнен.");
        });

        /// <summary>
        /// Runs one action on the active document; with no document open the user is told so.
        /// An external event handler must not throw into Revit, so a fault is logged and shown.
        /// </summary>
        private static void Run(UIApplication app, string area, Action<Document> action)
        {
            try
            {
                var doc = app?.ActiveUIDocument?.Document;
                if (doc is null)
                {
                    TaskDialog.Show(DialogTitle, "Нет открытого документа.");
                    return;
                }
                action(doc);
            }
            catch (Exception ex)
            {
                BridgeLog.Fatal("ifc-" + area, "IFC action failed", ex);
                TaskDialog.Show(DialogTitle, "Ошибка: " + ex.Message);
            }
        }
    }
}
