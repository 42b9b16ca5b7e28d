/*
 * Defines the JSON shapes exchanged for IFC work: a full model snapshot built from element
 * snapshots, an incremental change set, results for fixes, previews and exports, and the request,
 * heartbeat and version messages. Data fields carry explicit JsonPropertyName attributes, so their
 * wire names do not depend on the serializer's naming policy. Messages derive from IFCMessageBase
 * and serialize through ToJson by runtime type, which brings in each subclass's fields along with
 * its type tag. IFCAction lists the operations IFCExternalEventHandler can hold as its pending
 * action and dispatch.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeRa.IFC.Common
{
    /// <summary>
    /// Full point-in-time snapshot of a Revit model, relevant to IFC4 export rules.
    /// </summary>
    public sealed class ModelSnapshot
    {
        [JsonPropertyName("document_title")] public string DocumentTitle { get; set; } = string.Empty;
        [JsonPropertyName("document_path")] public string DocumentPath { get; set; } = string.Empty;
        [JsonPropertyName("is_workshared")] public bool IsWorkshared { get; set; }
        /// <summary>
        /// Defaults to the UTC time at construction; deserialization replaces it only when
        /// captured_at is present in the JSON.
        /// </summary>
        [JsonPropertyName("captured_at")] public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
        [JsonPropertyName("elements")] public List<ElementSnapshot> Elements { get; set; } = new();
        [JsonPropertyName("project_parameters")] public Dictionary<string, string> ProjectParameters { get; set; } = new();
        [JsonPropertyName("extraction_warnings")] public string? ExtractionWarnings { get; set; }
    }

    /// <summary>
    /// One model element as IFCDataExtractor reads it.
    /// </summary>
    public sealed class ElementSnapshot
    {
        /// <summary>
        /// A long keeps 64-bit element ids intact; fix commands address elements by the UniqueId
        /// string instead.
        /// </summary>
        [JsonPropertyName("element_id")] public long ElementId { get; set; }
        [JsonPropertyName("unique_id")] public string UniqueId { get; set; } = string.Empty;
        [JsonPropertyName("category_name")] public string CategoryName { get; set; } = string.Empty;
        [JsonPropertyName("is_type_element")] public bool IsTypeElement { get; set; }
        [JsonPropertyName("family_name")] public string FamilyName { get; set; } = string.Empty;
        [JsonPropertyName("type_name")] public string TypeName { get; set; } = string.Empty;
        /// <summary>
        /// Set for family instances only.
        /// </summary>
        [JsonPropertyName("type_id")] public long? TypeId { get; set; }
        [JsonPropertyName("level_name")] public string LevelName { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so null means no elevation was read, which stays distinct from a level at 0
        /// ft.
        /// </summary>
        [JsonPropertyName("level_elevation_ft")] public double? LevelElevationFt { get; set; }
        [JsonPropertyName("ifc_class")] public string IfcClass { get; set; } = string.Empty;
        /// <summary>
        /// Values are nullable strings, so a parameter that exists but has no value can be kept as
        /// a key mapped to null, distinct from an absent key.
        /// </summary>
        [JsonPropertyName("rus_parameters")] public Dictionary<string, string?> RusParameters { get; set; } = new();
        [JsonPropertyName("built_in_parameters")] public Dictionary<string, string?> BuiltInParameters { get; set; } = new();
    }

    /// <summary>
    /// Incremental change set from Document events.
    /// </summary>
    public sealed class ChangeSet
    {
        [JsonPropertyName("added")] public List<ElementSnapshot> Added { get; set; } = new();
        [JsonPropertyName("modified")] public List<ElementSnapshot> Modified { get; set; } = new();
        [JsonPropertyName("deleted_ids")] public List<long> DeletedIds { get; set; } = new();
        [JsonPropertyName("captured_at")] public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// JsonIgnore keeps this computed flag off the wire; it is true only when all three lists
        /// are empty, so a single deleted id makes it false.
        /// </summary>
        [JsonIgnore] public bool IsEmpty => Added.Count == 0 && Modified.Count == 0 && DeletedIds.Count == 0;
    }

    /// <summary>
    /// Every message between the bridge and DRANEVIK names itself in "type". The subclasses
    /// override Type without a JSON name, so a message goes out through ToJson, whose snake_case
    /// policy names it; every other field carries its own name.
    /// </summary>
    public abstract class IFCMessageBase
    {
        /// <summary>
        /// Built once and shared by every message; reusing one options instance lets
        /// System.Text.Json cache type metadata instead of rebuilding it on each call.
        /// </summary>
        private static readonly JsonSerializerOptions WireOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

        public abstract string Type { get; }

        /// <summary>
        /// Serializing by GetType() rather than the declared base type writes each subclass's own
        /// fields; with IFCMessageBase as the type, only Type would be written.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(this, GetType(), WireOptions);
    }

    /// <summary>
    /// None is the idle value: the handler resets to it before dispatching, and its switch has no
    /// case for it.
    /// </summary>
    public enum IFCAction
    {
        None,
        Validate,
        Fix,
        Export,
    }

    public sealed class FixResult
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("command_id")] public string CommandId { get; set; } = string.Empty;
        [JsonPropertyName("error_message")] public string? ErrorMessage { get; set; }
        [JsonPropertyName("transaction_name")] public string TransactionName { get; set; } = string.Empty;
    }

    public sealed class FixPreview
    {
        [JsonPropertyName("is_applicable")] public bool IsApplicable { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
        [JsonPropertyName("blocker_reason")] public string? BlockerReason { get; set; }
    }

    public sealed class ExportResult
    {
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("ifc_file_path")] public string? IfcFilePath { get; set; }
        [JsonPropertyName("zip_file_path")] public string? ZipFilePath { get; set; }
        /// <summary>
        /// A long, so sizes above about 2 GB still fit.
        /// </summary>
        [JsonPropertyName("file_size_bytes")] public long FileSizeBytes { get; set; }
        [JsonPropertyName("duration")] public TimeSpan Duration { get; set; }
        [JsonPropertyName("error_message")] public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Validate request. Carries the full model snapshot.
    /// </summary>
    public sealed class IFCValidateRequest : IFCMessageBase
    {
        /// <summary>
        /// Starts as an empty snapshot, so a request built without setting it serializes an object
        /// rather than null.
        /// </summary>
        [JsonPropertyName("snapshot")] public ModelSnapshot Snapshot { get; set; } = new();
        public override string Type => "validate_request";
    }

    /// <summary>
    /// Fix request. Carries one or more FixCommands as a self-describing union.
    /// </summary>
    public sealed class IFCFixRequest : IFCMessageBase
    {
        /// <summary>
        /// Items are typed as the abstract FixCommand; to come back as concrete commands they need
        /// a reader such as FixCommandConverter, which switches on each item's "command" tag.
        /// </summary>
        [JsonPropertyName("commands")] public List<FixCommand> Commands { get; set; } = new();
        public override string Type => "fix_request";
    }

    /// <summary>
    /// Export request. Carries export options.
    /// </summary>
    public sealed class IFCExportRequest : IFCMessageBase
    {
        [JsonPropertyName("options")] public ExportOptions Options { get; set; } = new();
        public override string Type => "export_request";
    }

    /// <summary>
    /// Heartbeat / liveness pulse.
    /// </summary>
    public sealed class IFCHeartbeat : IFCMessageBase
    {
        [JsonPropertyName("direction")] public string Direction { get; set; } = "ping";
        public override string Type => "heartbeat";
    }

    /// <summary>
    /// Version handshake.
    /// </summary>
    public sealed class IFCVersionCheck : IFCMessageBase
    {
        /// <summary>
        /// A literal default that is sent unless overwritten; the Revit and .NET versions start
        /// empty.
        /// </summary>
        [JsonPropertyName("bridge_version")] public string BridgeVersion { get; set; } = "1.0.0";
        [JsonPropertyName("revit_version")] public string RevitVersion { get; set; } = string.Empty;
        [JsonPropertyName("dotnet_version")] public string DotnetVersion { get; set; } = string.Empty;
        public override string Type => "version_check";
    }
}
