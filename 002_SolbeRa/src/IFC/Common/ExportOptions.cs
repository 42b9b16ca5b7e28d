/*
 * Settings carried by an export request as JSON; properties missing from the input keep the
 * defaults below, so an empty object yields stem "3D" with zipping and raw-file deletion both on.
 */
using System.Text.Json.Serialization;

namespace SolbeRa.IFC.Common;

public sealed class ExportOptions
{
    [JsonPropertyName("file_name_stem")]
    public string FileNameStem { get; set; } = "3D";

    [JsonPropertyName("create_zip")]
    public bool CreateZip { get; set; } = true;

    [JsonPropertyName("delete_raw_after_zip")]
    public bool DeleteRawAfterZip { get; set; } = true;

    [JsonPropertyName("user_defined_psets_path")]
    public string? UserDefinedPsetsPath { get; set; }

    [JsonPropertyName("category_mapping_path")]
    public string? CategoryMappingPath { get; set; }
}
