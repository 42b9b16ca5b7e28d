using System;

namespace SolbeRa.Skills;

/// <summary>
/// Code carries a machine-readable reason. Message is meant for logs.
/// </summary>
public sealed class SkillStorageException : Exception
{
    public string Code { get; }
    public SkillStorageException(string code, string message) : base(message) { Code = code; }
}

/// <summary>
/// Wire DTO for skill_confirm bridge calls per contracts v1.
/// </summary>
public sealed class SkillConfirmRequest
{
        [System.Text.Json.Serialization.JsonPropertyName("challenge_id")]
        public string ChallengeId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("operation_label")]
        public string OperationLabel { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("summary")]
        public string Summary { get; set; } = "";

        /// <summary>
        /// RiskLevel defaults to "low" when the caller leaves it out.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("risk_level")]
        public string RiskLevel { get; set; } = "low";

        [System.Text.Json.Serialization.JsonPropertyName("target_label")]
        public string TargetLabel { get; set; } = "";
}
