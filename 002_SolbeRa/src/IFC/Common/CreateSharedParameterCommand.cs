/*
 * A fix command describing a shared parameter to create: its name, data type, group and target
 * categories; FixCommandConverter builds it for the "create_shared_parameter" tag.
 */
using System;
using System.Text.Json.Serialization;

namespace SolbeRa.IFC.Common
{
    public sealed class CreateSharedParameterCommand : FixCommand
    {
        public override FixCommandType Type => FixCommandType.CreateSharedParameter;

        [JsonPropertyName("command")]
        public string Command => "create_shared_parameter";

        [JsonPropertyName("parameter_name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Fields absent from the JSON keep these initializer defaults, so a command giving only
        /// parameter_name becomes a Text parameter in group Data with no categories.
        /// </summary>
        [JsonPropertyName("parameter_type")]
        public string DataType { get; set; } = "Text";

        [JsonPropertyName("group")]
        public string Group { get; set; } = "Data";

        [JsonPropertyName("categories")]
        public string[] AppliesToCategories { get; set; } = Array.Empty<string>();
    }
}
