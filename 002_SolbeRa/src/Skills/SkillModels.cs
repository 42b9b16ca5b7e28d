/*
 * Data shapes for skills. SkillMetadata is a skill file's header. The other classes are what list,
 * load, write and confirm return to the panel, where JsonPropertyName fixes the snake_case field
 * names the page reads. SkillWriteAck.Ok builds a successful write answer from the index entry it
 * stores.
 */
using System.Text.Json.Serialization;

namespace SolbeRa.Skills;

/// <summary>
/// The header of a skill file. Unknown header keys are kept in Extras, lowercased, so that
/// Serialize writes them back.
/// </summary>
public sealed class SkillMetadata
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Trigger { get; set; } = "";
    public string ParamsRaw { get; set; } = "";
    public bool Destructive { get; set; }
    public string Description { get; set; } = "";
    public string Created { get; set; } = "";
    public string Updated { get; set; } = "";
    public string Author { get; set; } = "";
    public string TestedOn { get; set; } = "";
    public string SourceKind { get; set; } = "";
    public string VerifiedSourceHash { get; set; } = "";
    /// <summary>
    /// Get-only and ordinal, so lookups are case-sensitive. Keys are filled in place, lowercased as
    /// the summary says.
    /// </summary>
    public Dictionary<string, string> Extras { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// An exact, case-sensitive match, so a header whose source kind differs only in case counts as
    /// unsupported.
    /// </summary>
    public bool SourceKindSupported =>
        string.Equals(SourceKind, SkillMetadataParser.SupportedSourceKind, StringComparison.Ordinal);
}

/// <summary>
/// One permanent skill as List indexes it.
/// </summary>
public sealed class SkillIndexEntry
{
    [JsonPropertyName("skill_id")] public string SkillId { get; set; } = "";
    [JsonPropertyName("trigger")] public string Trigger { get; set; } = "";
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("destructive")] public bool Destructive { get; set; }
    [JsonPropertyName("content_hash")] public string ContentHash { get; set; } = "";
    [JsonPropertyName("source_hash")] public string SourceHash { get; set; } = "";
    [JsonPropertyName("verification_status")] public string VerificationStatus { get; set; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("updated")] public string Updated { get; set; } = "";
    [JsonPropertyName("tested_on")] public string TestedOn { get; set; } = "";
}

public sealed class SkillListResult
{
    /// <summary>
    /// Both lists are get-only, so callers add to them in place. An empty Skills with entries in
    /// Errors is a list result in which files failed to index.
    /// </summary>
    [JsonPropertyName("skills")] public List<SkillIndexEntry> Skills { get; } = new();
    [JsonPropertyName("errors")] public List<string> Errors { get; } = new();
}

public sealed class SkillLoadResult
{
    [JsonPropertyName("scope")] public string Scope { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("content_hash")] public string ContentHash { get; set; } = "";
    [JsonPropertyName("source_hash")] public string SourceHash { get; set; } = "";
    [JsonPropertyName("skill_id")] public string SkillId { get; set; } = "";
    [JsonPropertyName("draft_id")] public string? DraftId { get; set; }
    [JsonPropertyName("verification_status")] public string VerificationStatus { get; set; } = "";
    /// <summary>
    /// Values are typed object, so the serializer writes each one by its runtime type.
    /// </summary>
    [JsonPropertyName("metadata")] public Dictionary<string, object?> Metadata { get; set; } = new();
}

/// <summary>
/// The answer to a skill write; Entry is the skill as it now stands in the index.
/// </summary>
public sealed class SkillWriteAck
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    /// <summary>
    /// A separate flag from Success. Ok never sets it, so it stays false on a successful ack.
    /// </summary>
    [JsonPropertyName("error")] public bool Error { get; set; }
    [JsonPropertyName("operation")] public string Operation { get; set; } = "";
    [JsonPropertyName("draft_id")] public string? DraftId { get; set; }
    [JsonPropertyName("content_hash")] public string ContentHash { get; set; } = "";
    [JsonPropertyName("source_hash")] public string SourceHash { get; set; } = "";
    [JsonPropertyName("verification_status")] public string VerificationStatus { get; set; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("updated")] public string Updated { get; set; } = "";
    [JsonPropertyName("entry")] public SkillIndexEntry? Entry { get; set; }

    /// <summary>
    /// Copies the entry's hashes, status, size and update time to the top level and keeps the entry
    /// itself. DraftId is not set, so a caller that needs it must assign it afterwards.
    /// </summary>
    public static SkillWriteAck Ok(string operation, SkillIndexEntry entry) => new()
    {
        Success = true,
        Operation = operation,
        ContentHash = entry.ContentHash,
        SourceHash = entry.SourceHash,
        VerificationStatus = entry.VerificationStatus,
        SizeBytes = entry.SizeBytes,
        Updated = entry.Updated,
        Entry = entry,
    };
}

public sealed class SkillConfirmResult
{
    [JsonPropertyName("approved")] public bool Approved { get; set; }
    [JsonPropertyName("challenge_id")] public string ChallengeId { get; set; } = "";
}
