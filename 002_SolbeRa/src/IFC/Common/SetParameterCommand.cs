/*
 * A fix command that sets one named parameter on the element with the given unique id;
 * FixCommandConverter builds it for the "set_parameter" tag.
 */
using System.Text.Json.Serialization;

namespace SolbeRa.IFC.Common
{
    public sealed class SetParameterCommand : FixCommand
    {
        public override FixCommandType Type => FixCommandType.SetParameter;

        [JsonPropertyName("command")]
        public string Command => "set_parameter";

        [JsonPropertyName("element_uniqueid")]
        public string ElementUniqueId { get; set; } = string.Empty;

        [JsonPropertyName("parameter_name")]
        public string ParamName { get; set; } = string.Empty;

        [JsonPropertyName("value")]
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Value is always a string on the wire; ValueType is a separate label that defaults to
        /// "string" when the JSON omits it.
        /// </summary>
        [JsonPropertyName("value_type")]
        public string ValueType { get; set; } = "string";
    }
}
