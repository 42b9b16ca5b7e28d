/*
 * A fix command naming a property set to create; FixCommandConverter builds it for the
 * "create_pset" tag.
 */
using System;
using System.Text.Json.Serialization;

namespace SolbeRa.IFC.Common
{
    public sealed class CreatePsetCommand : FixCommand
    {
        public override FixCommandType Type => FixCommandType.CreatePset;

        [JsonPropertyName("command")]
        public string Command => "create_pset";

        [JsonPropertyName("pset_name")]
        public string PsetName { get; set; } = string.Empty;

        /// <summary>
        /// The wire name is template_source, not ifc_class, so JSON must use that key to fill
        /// IfcClass.
        /// </summary>
        [JsonPropertyName("template_source")]
        public string IfcClass { get; set; } = string.Empty;
    }
}
