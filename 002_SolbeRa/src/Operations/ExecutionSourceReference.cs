/*
 * Parses, checks and compares a reference to the source text sent for execution. FromMessage reads
 * the execution_source object from a JSON message and rejects duplicate, unknown or missing
 * fields. It fills the nine properties through the String, Integer and OptionalString readers and
 * then runs Validate, so any instance it returns has already passed the format checks.
 * VerifyDispatchedSource checks received source text against the recorded byte length and SHA-256,
 * and SameContent compares two references field by field. Every rejection is raised as an
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace SolbeRa.Operations;

internal sealed class ExecutionSourceReference
{
    /// <summary>
    /// Validate rejects any schema_version that differs from this constant under ordinal equality.
    /// </summary>
    internal const string CurrentSchema = "telveren-project-source/1";

    [JsonPropertyName("schema_version")] public string SchemaVersion { get; set; } = CurrentSchema;
    [JsonPropertyName("source_ref")] public string SourceRef { get; set; } = "";
    [JsonPropertyName("project_id")] public string ProjectId { get; set; } = "";
    [JsonPropertyName("authored_sha256")] public string AuthoredSha256 { get; set; } = "";
    [JsonPropertyName("effective_sha256")] public string EffectiveSha256 { get; set; } = "";
    [JsonPropertyName("dispatched_sha256")] public string DispatchedSha256 { get; set; } = "";
    [JsonPropertyName("dispatched_byte_length")] public int DispatchedByteLength { get; set; }
    [JsonPropertyName("reference_profile_id")] public string ReferenceProfileId { get; set; } = "";
    [JsonPropertyName("reference_profile_digest")] public string ReferenceProfileDigest { get; set; } = "";

    /// <summary>
    /// Returns null only when the message has no execution_source property; a present value that is
    /// JSON null, an array or any other non-object throws instead.
    /// </summary>
    internal static ExecutionSourceReference? FromMessage(JsonElement message)
    {
        if (!message.TryGetProperty("execution_source", out var value)) return null;
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("execution_source must be an object");
        // Ordinal set, so a name repeated in the JSON fails Add, and a name differing only in case
        // fails IsWireField's exact match.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Add(property.Name) || !IsWireField(property.Name))
                throw new InvalidOperationException("execution_source contains a duplicate or unsupported field");
        }
        // Duplicates and unknown names have already thrown, so a count of nine means all nine wire
        // fields are present, the two profile fields included, though those may still be null or
        // empty.
        if (names.Count != 9) throw new InvalidOperationException("execution_source must contain the exact public source reference");
        var reference = new ExecutionSourceReference
        {
            SchemaVersion = String(value, "schema_version"),
            SourceRef = String(value, "source_ref"),
            ProjectId = String(value, "project_id"),
            AuthoredSha256 = String(value, "authored_sha256"),
            EffectiveSha256 = String(value, "effective_sha256"),
            DispatchedSha256 = String(value, "dispatched_sha256"),
            DispatchedByteLength = Integer(value, "dispatched_byte_length"),
            ReferenceProfileId = OptionalString(value, "reference_profile_id"),
            ReferenceProfileDigest = OptionalString(value, "reference_profile_digest")
        };
        reference.Validate();
        return reference;
    }

    private static bool IsWireField(string name) => name is
        "schema_version" or "source_ref" or "project_id" or "authored_sha256" or
        "effective_sha256" or "dispatched_sha256" or "dispatched_byte_length" or
        "reference_profile_id" or "reference_profile_digest";

    /// <summary>
    /// Checks the length first, so text of the wrong size fails without hashing. The length counts
    /// UTF-8 bytes, not characters: "é" counts as two. Hex writes the digest in lowercase, the same
    /// form Validate requires of DispatchedSha256, so an ordinal comparison is enough.
    /// </summary>
    internal void VerifyDispatchedSource(string? source)
    {
        if (source is null) throw new InvalidOperationException("decrypted execution source is absent");
        var bytes = System.Text.Encoding.UTF8.GetBytes(source);
        if (bytes.Length != DispatchedByteLength) throw new InvalidOperationException("execution source byte length differs from durable source reference");
        using var sha256 = SHA256.Create();
        var digest = Hex(sha256.ComputeHash(bytes));
        if (!string.Equals(digest, DispatchedSha256, StringComparison.Ordinal))
            throw new InvalidOperationException("execution source hash differs from durable source reference");
    }

    /// <summary>
    /// Ordinal comparison of all nine properties; null gives false.
    /// </summary>
    internal bool SameContent(ExecutionSourceReference? other)
    {
        if (other is null) return false;
        return SchemaVersion == other.SchemaVersion && SourceRef == other.SourceRef && ProjectId == other.ProjectId &&
            AuthoredSha256 == other.AuthoredSha256 && EffectiveSha256 == other.EffectiveSha256 &&
            DispatchedSha256 == other.DispatchedSha256 && DispatchedByteLength == other.DispatchedByteLength &&
            ReferenceProfileId == other.ReferenceProfileId && ReferenceProfileDigest == other.ReferenceProfileDigest;
    }

    private void Validate()
    {
        if (SchemaVersion != CurrentSchema) throw new InvalidOperationException("unsupported execution_source schema");
        RequiredText(SourceRef, "execution_source.source_ref", 256);
        RequiredText(ProjectId, "execution_source.project_id", 128);
        Sha256(AuthoredSha256, "execution_source.authored_sha256");
        Sha256(EffectiveSha256, "execution_source.effective_sha256");
        Sha256(DispatchedSha256, "execution_source.dispatched_sha256");
        // Zero is rejected as well, so the dispatched source can never be empty.
        if (DispatchedByteLength <= 0) throw new InvalidOperationException("execution_source.dispatched_byte_length must be positive");
        // Whitespace-only values count as unset, so two blank fields pass the pairing rule and
        // skip the checks below.
        var profileSet = !string.IsNullOrWhiteSpace(ReferenceProfileId);
        var profileDigestSet = !string.IsNullOrWhiteSpace(ReferenceProfileDigest);
        if (profileSet != profileDigestSet) throw new InvalidOperationException("execution_source reference profile id and digest must travel together");
        if (profileSet)
        {
            RequiredText(ReferenceProfileId, "execution_source.reference_profile_id", 128);
            Sha256(ReferenceProfileDigest, "execution_source.reference_profile_digest");
        }
    }

    /// <summary>
    /// Only a JSON string is accepted; a number or null throws with the same message as a missing
    /// field.
    /// </summary>
    private static string String(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var field) || field.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException($"execution_source.{name} is required");
        return field.GetString() ?? "";
    }

    /// <summary>
    /// Missing and JSON null both become an empty string, which Validate treats as an unset profile
    /// field.
    /// </summary>
    private static string OptionalString(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var field) || field.ValueKind == JsonValueKind.Null) return "";
        if (field.ValueKind != JsonValueKind.String) throw new InvalidOperationException($"execution_source.{name} must be a string");
        return field.GetString() ?? "";
    }

    /// <summary>
    /// TryGetInt32 fails for fractional values and for values outside the int range, such as
    /// 3000000000, and both are reported as missing.
    /// </summary>
    private static int Integer(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var field) || !field.TryGetInt32(out var number))
            throw new InvalidOperationException($"execution_source.{name} is required");
        return number;
    }

    /// <summary>
    /// The length limit counts UTF-16 characters, not bytes.
    /// </summary>
    private static void RequiredText(string value, string name, int maximum)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum)
            throw new InvalidOperationException($"{name} must be non-empty and bounded");
    }

    /// <summary>
    /// Requires exactly 64 characters, each 0-9 or a-f, so uppercase hex such as 'A' fails.
    /// </summary>
    private static void Sha256(string? value, string name)
    {
        if (value == null || value.Length != 64 || value.Any(ch => !((ch is >= '0' and <= '9') || (ch is >= 'a' and <= 'f'))))
            throw new InvalidOperationException($"{name} must be lowercase SHA-256");
    }

    /// <summary>
    /// Each byte becomes two characters, high nibble first: 0x3C gives '3' (0x3C &gt;&gt; 4 = 3),
    /// then 'c' (0x3C &amp; 15 = 12).
    /// </summary>
    private static string Hex(byte[] bytes)
    {
        var output = new char[bytes.Length * 2];
        for (var index = 0; index < bytes.Length; index++)
        {
            output[index * 2] = "0123456789abcdef"[bytes[index] >> 4];
            output[(index * 2) + 1] = "0123456789abcdef"[bytes[index] & 15];
        }
        return new string(output);
    }
}
