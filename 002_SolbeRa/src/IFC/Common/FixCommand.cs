using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeRa.IFC.Common
{
    public enum FixCommandType
    {
        SetParameter,
        CreateSharedParameter,
        CreatePset,
        SetCoordinate,
        AssignMsskCode,
    }

    /// <summary>
    /// One structured fix from DRANEVIK. Read and written through FixCommandConverter, which picks
    /// the concrete command by its "command" tag.
    /// </summary>
    [JsonConverter(typeof(FixCommandConverter))]
    public abstract class FixCommand
    {
        [JsonIgnore]
        public abstract FixCommandType Type { get; }

        [JsonPropertyName("command_id")]
        public string CommandId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Survey point or true north; value in metres, or degrees for "true_north_angle".
    /// </summary>
    public sealed class SetCoordinateCommand : FixCommand
    {
        public override FixCommandType Type => FixCommandType.SetCoordinate;

        [JsonPropertyName("command")]
        public string Command => "set_coordinate";

        [JsonPropertyName("component")]
        public string Component { get; set; } = string.Empty;

        [JsonPropertyName("value")]
        public double Value { get; set; }
    }

    /// <summary>
    /// Every message between the bridge and DRANEVIK names itself in "type". The subclasses
    /// override Type without a JSON name, so a message goes out through ToJson, whose snake_case
    /// policy names it; every other field carries its own name.
    /// </summary>
    public abstract class IFCMessageBase
    {
        private static readonly JsonSerializerOptions WireOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

        public abstract string Type { get; }

        public string ToJson() => JsonSerializer.Serialize(this, GetType(), WireOptions);
    }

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
        [JsonPropertyName("file_size_bytes")] public long FileSizeBytes { get; set; }
        [JsonPropertyName("duration")] public TimeSpan Duration { get; set; }
        [JsonPropertyName("error_message")] public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// One model element as IFCDataExtractor reads it.
    /// </summary>
    public sealed class ElementSnapshot
    {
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
        [JsonPropertyName("level_elevation_ft")] public double? LevelElevationFt { get; set; }
        [JsonPropertyName("ifc_class")] public string IfcClass { get; set; } = string.Empty;
        [JsonPropertyName("rus_parameters")] public Dictionary<string, string?> RusParameters { get; set; } = new();
        [JsonPropertyName("built_in_parameters")] public Dictionary<string, string?> BuiltInParameters { get; set; } = new();
    }
}
