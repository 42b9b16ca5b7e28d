using System;
using System.Text.Json;
using SolbeRa.Diagnostics;
using SolbeRa.IFC.Common;
using SolbeRa.Rendering;

namespace SolbeRa.Rpc
{
    /// <summary>
    /// The DRANEVIK panel's message bridge. The panel hands it every message the page posts and
    /// posts back what it returns (null: nothing to answer). It knows only this version's
    /// messages; anything else is answered with an error.
    /// </summary>
    internal sealed class PanelBridge
    {
        private readonly string _revitVersion;
        private readonly string _backendUrl;
        private readonly string _machineId;
        private readonly string _deviceToken;

        internal PanelBridge(string revitVersion, string backendUrl, string machineId, string deviceToken)
        {
            _revitVersion = revitVersion ?? "";
            _backendUrl = backendUrl ?? "";
            _machineId = machineId ?? "";
            _deviceToken = deviceToken ?? "";
        }

        internal string? Handle(string messageJson)
        {
            JsonDocument document;
            try { document = JsonDocument.Parse(messageJson); }
            catch (JsonException ex) { return Error("", "the message is not JSON: " + ex.Message); }
            using (document)
            {
                var root = document.RootElement;
                // The page may post its message as a JSON string rather than an object.
                if (root.ValueKind == JsonValueKind.String) return Handle(root.GetString() ?? "");
                var type = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var tag) && tag.ValueKind == JsonValueKind.String
                    ? tag.GetString() ?? ""
                    : "";
                try
                {
                    switch (type)
                    {
                        case "fix_request":
                            Hub().Keep(root.Deserialize<IFCFixRequest>()!);
                            return null;
                        case "export_request":
                            Hub().Keep(root.Deserialize<IFCExportRequest>()!);
                            return null;
                        case "heartbeat":
                            return root.Deserialize<IFCHeartbeat>()?.Direction == "ping"
                                ? Answer(new IFCHeartbeat { Direction = "pong" })
                                : null;
                        case "version_check":
                            return Answer(new IFCVersionCheck
                            {
                                BridgeVersion = DataExporter.BridgeVersion,
                                RevitVersion = _revitVersion,
                                DotnetVersion = Environment.Version.ToString(),
                            });
                    }
                    if (UiDiagnosticRelay.TryCreate(root, out var report))
                    {
                        Relay(report);
                        return null;
                    }
                    return Error(type, "unknown message");
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException)
                {
                    return Error(type, ex.Message);
                }
            }
        }

        private static IFCCommandHub Hub() =>
            IFCCommandHub.Instance ?? throw new InvalidOperationException("the IFC hub is not started");

        // A page report goes out as one immediate diagnostic row; only the relay's checked fields travel.
        private void Relay(UiDiagnosticReport report)
        {
            var details = "diagnostic_id=" + report.DiagnosticId + " " + report.Details;
            BridgeLog.Warn("ui-diagnostic", report.Kind + " " + details);
            _ = CrashUploader.PostUiDiagnosticAsync(_backendUrl, _revitVersion, _machineId, "ui-" + report.Kind, details, _deviceToken);
        }

        private static string Answer(IFCMessageBase message) => message.ToJson();

        private static string Error(string requestType, string message) =>
            JsonSerializer.Serialize(new { type = "error", request_type = requestType, message });
    }
}
