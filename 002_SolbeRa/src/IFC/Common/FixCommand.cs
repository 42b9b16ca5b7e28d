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
}
