/*
 * Contracts for skill operations: a confirmation service interface, the JSON request it takes, and
 * string codes for normalization errors, skill errors and verification status. The codes are plain
 * string constants rather than enums, so they travel as text.
 */
namespace SolbeRa.Skills;

public interface ISkillConfirmationService
{
    /// <summary>
    /// The result is returned directly rather than as a task, so the caller blocks until a decision
    /// comes back.
    /// </summary>
    SkillConfirmResult Confirm(SkillConfirmRequest request);
}

/// <summary>
/// Wire DTO for skill_confirm bridge calls per contracts v1.
/// </summary>
public sealed class SkillConfirmRequest
{
        /// <summary>
        /// The JsonPropertyName attributes pin the snake_case wire names, so renaming a C# property
        /// leaves the JSON unchanged; each string starts as empty, not null, when its field is
        /// absent.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("challenge_id")]
        public string ChallengeId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("operation_label")]
        public string OperationLabel { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("summary")]
        public string Summary { get; set; } = "";

        /// <summary>
        /// Unlike the other fields, this one defaults to low, so a request without risk_level
        /// deserializes as low risk.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("risk_level")]
        public string RiskLevel { get; set; } = "low";

        [System.Text.Json.Serialization.JsonPropertyName("target_label")]
        public string TargetLabel { get; set; } = "";
}

/// <summary>
/// Reason codes for a rejected name, written in lowercase snake_case; compare against these
/// constants rather than literal strings.
/// </summary>
internal static class NormalizationError
{
    internal const string Empty = "empty";
    internal const string TooShort = "too_short";
    internal const string TooLong = "too_long";
    internal const string InvalidChars = "invalid_chars";
    internal const string PathSeparator = "path_separator";
    internal const string ControlChars = "control_chars";
    internal const string TrailingDotOrSpace = "trailing_dot_or_space";
    internal const string DotSegment = "dot_segment";
    internal const string ReservedWindowsName = "reserved_windows_name";
    internal const string ReservedCommand = "reserved_command";
    internal const string ReservedCategory = "reserved_category";
    internal const string MissingLeadingSlash = "missing_leading_slash";
}

/// <summary>
/// Each value is its constant's name in upper snake case with a SKILL_ prefix, so
/// SkillConfirmExpired becomes SKILL_CONFIRM_EXPIRED.
/// </summary>
internal static class SkillErrorCode
{
    internal const string SkillCapabilityRequired = "SKILL_CAPABILITY_REQUIRED";
    internal const string SkillRolloutDisabled = "SKILL_ROLLOUT_DISABLED";
    internal const string SkillStateMismatch = "SKILL_STATE_MISMATCH";
    internal const string SkillStageForbidden = "SKILL_STAGE_FORBIDDEN";
    internal const string SkillConflict = "SKILL_CONFLICT";
    internal const string SkillConfirmRejected = "SKILL_CONFIRM_REJECTED";
    internal const string SkillConfirmRequired = "SKILL_CONFIRM_REQUIRED";
    internal const string SkillConfirmExpired = "SKILL_CONFIRM_EXPIRED";
    internal const string SkillConfirmMismatch = "SKILL_CONFIRM_MISMATCH";
    internal const string SkillWriteUnknown = "SKILL_WRITE_UNKNOWN";
    internal const string SkillWriteFailed = "SKILL_WRITE_FAILED";
    internal const string SkillValidationFailed = "SKILL_VALIDATION_FAILED";
    internal const string SkillTestEvidenceMissing = "SKILL_TEST_EVIDENCE_MISSING";
    internal const string SkillTestEvidenceStale = "SKILL_TEST_EVIDENCE_STALE";
    internal const string SkillLimitExceeded = "SKILL_LIMIT_EXCEEDED";
    internal const string SkillTargetNotFound = "SKILL_TARGET_NOT_FOUND";
    internal const string SkillDraftNotFound = "SKILL_DRAFT_NOT_FOUND";
    internal const string SkillUnknownOperation = "SKILL_UNKNOWN_OPERATION";
}

/// <summary>
/// Lowercase values, unlike the uppercase error codes above.
/// </summary>
internal static class SkillVerificationStatus
{
    internal const string Promoted = "promoted";
    internal const string ModifiedExternal = "modified_external";
    internal const string Unverified = "unverified";
}
