/*
 * Records, as JSON with snake_case names, whether a body started, how its invocation ended, the
 * observed transaction status, whether a rollback was proven, and why a precondition rejected the
 * run. The factories set only the start, invocation and failure fields, leaving TransactionStatus
 * at Unobserved and RollbackProven false.
 */
using System.Text.Json.Serialization;

namespace SolbeRa.Rendering;

/// <summary>Transport-neutral fact snapshot. It deliberately has no UI or HTTP dependency.</summary>
public sealed class ExecutionEvidence
{
    internal const string CurrentSchema = "cyretec-execution-evidence/1";

    [JsonPropertyName("schema_version")]
    public string SchemaVersion { get; set; } = CurrentSchema;

    [JsonPropertyName("invocation")]
    public string Invocation { get; set; } = ExecutionInvocations.NotStarted;

    [JsonPropertyName("started")]
    public bool Started { get; set; }

    [JsonPropertyName("transaction_status")]
    public string TransactionStatus { get; set; } = "Unobserved";

    [JsonPropertyName("rollback_proven")]
    public bool RollbackProven { get; set; }

    [JsonPropertyName("precondition_failure")]
    public string? PreconditionFailure { get; set; }

    internal static ExecutionEvidence Returned() => new()
    {
        Started = true,
        Invocation = ExecutionInvocations.Returned,
    };

    internal static ExecutionEvidence Threw() => new()
    {
        Started = true,
        Invocation = ExecutionInvocations.Threw,
    };

    /// <summary>
    /// A rejected run never started, so only the reason tells it apart from a default instance.
    /// </summary>
    internal static ExecutionEvidence Rejected(string reason) => new()
    {
        Started = false,
        Invocation = ExecutionInvocations.NotStarted,
        PreconditionFailure = reason,
    };
}
