/*
 * Turns each JSON message from the panel's page into an optional JSON answer. Handle parses the
 * message and unwraps a message sent as a JSON string. It then routes by the "type" field: names
 * starting with skill_ go to HandleSkill and SkillStorage or the confirmation service, two request
 * types are handed to IFCCommandHub, heartbeat and version_check are answered directly, and
 * anything else is offered to UiDiagnosticRelay before being rejected. Every failure is answered
 * with an object of type "error" carrying request_type, an optional code and a message.
 */
using System;
using System.Text.Json;
using SolbeRa.Diagnostics;
using SolbeRa.IFC.Common;
using SolbeRa.Rendering;
using SolbeRa.Skills;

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
        private readonly SkillStorage _skills;
        private readonly ISkillConfirmationService _confirmations;

        internal PanelBridge(string revitVersion, string backendUrl, string machineId, string deviceToken,
            SkillStorage skills, ISkillConfirmationService confirmations)
        {
            // Nulls become "" so version_check answers and diagnostic uploads never carry null.
            _revitVersion = revitVersion ?? "";
            _backendUrl = backendUrl ?? "";
            _machineId = machineId ?? "";
            _deviceToken = deviceToken ?? "";
            _skills = skills;
            _confirmations = confirmations;
        }

        internal string? Handle(string messageJson)
        {
            JsonDocument document;
            try { document = JsonDocument.Parse(messageJson); }
            catch (JsonException ex) { return Error("", "the message is not JSON: " + ex.Message); }
            // The JsonDocument is disposed when the answer is built, so nothing may keep root or
            // its elements after return.
            using (document)
            {
                var root = document.RootElement;
                // The page may post its message as a JSON string rather than an object.
                if (root.ValueKind == JsonValueKind.String) return Handle(root.GetString() ?? "");
                // A missing or non-string type, or a root that is not an object, gives "". That
                // case reaches the diagnostic relay and then "unknown message" with request_type
                // "".
                var type = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var tag) && tag.ValueKind == JsonValueKind.String
                    ? tag.GetString() ?? ""
                    : "";
                // Checked before the try because HandleSkill catches and answers its own failures.
                if (type.StartsWith("skill_", StringComparison.Ordinal)) return HandleSkill(type, root);
                try
                {
                    switch (type)
                    {
                        case "fix_request":
                            // Hub() throws InvalidOperationException when the hub is not running,
                            // which the catch below turns into an error answer. When the hub
                            // accepts the request there is nothing to answer.
                            Hub().Keep(root.Deserialize<IFCFixRequest>()!);
                            return null;
                        case "export_request":
                            Hub().Keep(root.Deserialize<IFCExportRequest>()!);
                            return null;
                        case "heartbeat":
                            // Only a ping is answered. A pong or any other direction gets no
                            // reply.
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

        /// <summary>
        /// The skill methods of SkillBridgeMethods. A message carries the storage's parameters by
        /// their names in snake_case; the answer carries the method's result.
        /// </summary>
        private string HandleSkill(string method, JsonElement message)
        {
            // A field that is missing or not a string gives null, and Flag does the same for a
            // field that is not a boolean. Callers decide whether null falls back to "" or false.
            string? Text(string name) =>
                message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            bool? Flag(string name) =>
                message.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
            // The page may write a trigger in any case; the storage indexes it normalised, as Promote stores it.
            string Trigger()
            {
                // Used only by skill_load without a draft_id. Promote receives the raw trigger
                // text and normalises it itself.
                var trigger = SkillMetadataParser.NormalizeTrigger(Text("trigger") ?? "");
                if (!trigger.Ok || trigger.Normalized is null) throw new SkillStorageException("SKILL_VALIDATION_FAILED", "invalid trigger: " + trigger.Error);
                return trigger.Normalized;
            }
            try
            {
                // Because unknown names are rejected here, the default arm below is reached only
                // by names in Writes or ReadOnly that no earlier arm takes.
                if (!SkillBridgeMethods.Writes.Contains(method) && !SkillBridgeMethods.ReadOnly.Contains(method))
                    throw new SkillStorageException(SkillErrorCode.SkillUnknownOperation, "unknown skill operation " + method);
                // Null when absent. Every write receives it unchanged.
                var key = Text("idempotency_key");
                object result = method switch
                {
                    "skill_list" => _skills.List(),
                    "skill_load" => Text("draft_id") is { Length: > 0 } draftId
                        ? _skills.LoadDraft(draftId)
                        : _skills.LoadPermanent(Trigger()),
                    "skill_save_draft" => _skills.SaveDraft(key, Text("source") ?? "", Text("name") ?? "", Text("description") ?? "",
                        Text("params_hint") ?? "", Flag("destructive") ?? false, Text("draft_id")),
                    "skill_promote" => _skills.Promote(key, Text("draft_id") ?? "", Text("trigger") ?? "", Text("category") ?? "",
                        Text("final_code") ?? "", Text("name") ?? "", Text("description") ?? "", Text("params_hint") ?? "", Flag("destructive") ?? false),
                    "skill_update" => _skills.Update(key, Text("skill_id") ?? "", Text("expected_current_hash") ?? "", Text("final_code") ?? "",
                        Text("name"), Text("description"), Text("params_hint"), Flag("destructive")),
                    "skill_delete" => _skills.DeleteToTrash(key, Text("skill_id") ?? "", Text("expected_current_hash") ?? ""),
                    "skill_cancel_draft" => _skills.CancelDraft(key, Text("draft_id") ?? ""),
                    // skill_confirm, the one name left: the user's decision in the confirm dialog.
                    _ => _confirmations.Confirm(message.Deserialize<SkillConfirmRequest>()!),
                };
                // result is typed object, so System.Text.Json serializes it by its runtime type
                // and that type's JsonPropertyName names apply. An example answer is
                // {"type":"skill_list","result":{"skills":[...],"errors":[...]}}.
                return JsonSerializer.Serialize(new { type = method, result });
            }
            catch (SkillStorageException ex)
            {
                // Storage errors keep their code and are not logged. Any other failure is logged
                // and answered with a null code.
                return Error(method, ex.Message, ex.Code);
            }
            catch (Exception ex)
            {
                BridgeLog.Warn("skill-bridge", method + " failed: " + ex.Message);
                return Error(method, ex.Message);
            }
        }

        private static IFCCommandHub Hub() =>
            IFCCommandHub.Instance ?? throw new InvalidOperationException("the IFC hub is not started");

        // A page report goes out as one immediate diagnostic row; only the relay's checked fields travel.
        private void Relay(UiDiagnosticReport report)
        {
            // For DiagnosticId "d1" and Details "x" this gives "diagnostic_id=d1 x", sent under
            // the kind "ui-" plus report.Kind.
            var details = "diagnostic_id=" + report.DiagnosticId + " " + report.Details;
            BridgeLog.Warn("ui-diagnostic", report.Kind + " " + details);
            // The upload task is discarded, so Relay returns at once and an upload failure is not
            // seen here.
            _ = CrashUploader.PostUiDiagnosticAsync(_backendUrl, _revitVersion, _machineId, "ui-" + report.Kind, details, _deviceToken);
        }

        private static string Answer(IFCMessageBase message) => message.ToJson();

        private static string Error(string requestType, string message, string? code = null) =>
            JsonSerializer.Serialize(new { type = "error", request_type = requestType, code, message });
    }
}
