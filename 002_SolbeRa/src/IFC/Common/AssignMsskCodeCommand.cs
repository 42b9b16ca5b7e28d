/*
 * A fix command carrying an element's unique id plus the code and name to assign to it;
 * FixCommandConverter deserializes this class when the JSON "command" tag is "assign_mssk_code".
 */
using System;
using System.Text.Json.Serialization;

namespace SolbeRa.IFC.Common
{
    /// <summary>
    /// Answers the "assign_mssk_code" tag.
    /// </summary>
    public sealed class AssignMsskCodeCommand : FixCommand
    {
        public override FixCommandType Type => FixCommandType.AssignMsskCode;

        /// <summary>
        /// Get-only, so System.Text.Json writes it out but never reads it back; on input the
        /// converter has already used the tag to pick this class.
        /// </summary>
        [JsonPropertyName("command")]
        public string Command => "assign_mssk_code";

        [JsonPropertyName("element_uniqueid")]
        public string ElementUniqueId { get; set; } = string.Empty;

        [JsonPropertyName("mssk_code")]
        public string MsskCode { get; set; } = string.Empty;

        [JsonPropertyName("mssk_name")]
        public string MsskName { get; set; } = string.Empty;
    }
}
