/*
 * Defines the identity, phase order, receipt and journal records used to follow an operation
 * through its lifecycle. OperationIdentity.FromJson reads the identity fields leniently, putting
 * empty strings or zero in place of missing ones, so a separate Validate call is needed to enforce
 * the protocol-v2 rules. OperationReceipt.Create copies an identity into a receipt together with
 * an outcome and optional evidence. OperationJournalEntry holds an identity with its current
 * phase, process details, receipt, source reference and unknown checkpoint, and
 * OperationPhases.Rank turns phase names into numbers so that phases can be ordered.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeRa.Operations;

internal sealed class OperationIdentity
{
    [JsonPropertyName("protocol_version")] public int ProtocolVersion { get; set; }
    [JsonPropertyName("turn_id")] public string TurnId { get; set; } = "";
    [JsonPropertyName("action_id")] public string ActionId { get; set; } = "";
    [JsonPropertyName("operation_id")] public string OperationId { get; set; } = "";
    [JsonPropertyName("attempt_id")] public string AttemptId { get; set; } = "";
    [JsonPropertyName("payload_hash")] public string PayloadHash { get; set; } = "";

    /// <summary>
    /// Checks presence only: a protocol version of at least 2, four non-blank ids and a payload
    /// hash of exactly 64 characters; the UUID and hex checks are done in Validate.
    /// </summary>
    [JsonIgnore]
    public bool IsV2 => ProtocolVersion >= 2 && !string.IsNullOrWhiteSpace(TurnId) &&
        !string.IsNullOrWhiteSpace(ActionId) && !string.IsNullOrWhiteSpace(OperationId) &&
        !string.IsNullOrWhiteSpace(AttemptId) && PayloadHash.Length == 64;

    /// <summary>
    /// Missing fields and text fields of a non-string JSON kind become empty strings, and a missing
    /// version becomes 0, all of which IsV2 later reports as incomplete.
    /// </summary>
    internal static OperationIdentity FromJson(JsonElement message) => new()
    {
        ProtocolVersion = GetInt(message, "protocol_version"),
        TurnId = GetString(message, "turn_id"),
        ActionId = GetString(message, "action_id"),
        OperationId = GetString(message, "operation_id"),
        AttemptId = GetString(message, "attempt_id"),
        PayloadHash = GetString(message, "payload_hash")
    };

    /// <summary>
    /// Checks completeness first, so an incomplete identity is reported as such before any UUID is
    /// parsed. Guid.TryParse accepts the usual forms, with or without hyphens or braces.
    /// Uri.IsHexDigit accepts both upper- and lowercase digits, so together with IsV2's length test
    /// the hash must be 64 hex characters of either case.
    /// </summary>
    internal void Validate()
    {
        if (!IsV2) throw new InvalidOperationException("Incomplete protocol-v2 operation identity");
        if (!Guid.TryParse(TurnId, out _) || !Guid.TryParse(ActionId, out _) || !Guid.TryParse(OperationId, out _) || !Guid.TryParse(AttemptId, out _))
        {
            throw new InvalidOperationException("Operation identity contains an invalid UUID");
        }
        if (PayloadHash.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidOperationException("payload_hash must be hexadecimal SHA-256");
    }

    /// <summary>
    /// AttemptId is left out, so a retry of the same operation under a new attempt id still counts
    /// as the same operation; every other identity field must match under ordinal comparison.
    /// </summary>
    internal bool SameLogicalOperation(OperationIdentity other) =>
        other is not null &&
        ProtocolVersion == other.ProtocolVersion &&
        TurnId == other.TurnId &&
        ActionId == other.ActionId &&
        OperationId == other.OperationId &&
        PayloadHash == other.PayloadHash;

    private static string GetString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Missing fields, fractional numbers and numbers beyond the int range give 0, which IsV2
    /// rejects as below 2.
    /// </summary>
    private static int GetInt(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : 0;
}

internal static class OperationPhases
{
    internal const string AcceptedClient = "accepted_client";
    internal const string QueuedRevit = "queued_revit";
    internal const string Started = "started";
    internal const string RunningUnknown = "running_unknown";
    internal const string ReceiptPersistedClient = "receipt_persisted_client";
    internal const string Acknowledged = "acknowledged";

    /// <summary>
    /// A higher rank means a later phase; for example, Rank("started") is 30 and
    /// Rank("queued_revit") is 20. Any unrecognised name, an empty string included, ranks 0, below
    /// every known phase.
    /// </summary>
    internal static int Rank(string phase) => phase switch
    {
        AcceptedClient => 10,
        QueuedRevit => 20,
        Started => 30,
        RunningUnknown => 40,
        ReceiptPersistedClient => 100,
        Acknowledged => 110,
        _ => 0
    };
}

internal sealed class OperationReceipt
{
    /// <summary>
    /// The default of 2 applies only to receipts built without Create, which copies the identity's
    /// version instead.
    /// </summary>
    [JsonPropertyName("protocol_version")] public int ProtocolVersion { get; set; } = 2;
    [JsonPropertyName("turn_id")] public string TurnId { get; set; } = "";
    [JsonPropertyName("action_id")] public string ActionId { get; set; } = "";
    [JsonPropertyName("operation_id")] public string OperationId { get; set; } = "";
    [JsonPropertyName("attempt_id")] public string AttemptId { get; set; } = "";
    [JsonPropertyName("payload_hash")] public string PayloadHash { get; set; } = "";
    [JsonPropertyName("outcome")] public string Outcome { get; set; } = "";
    [JsonPropertyName("result")] public object? Result { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("changes")] public object? Changes { get; set; }
    [JsonPropertyName("execution_evidence")] public SolbeRa.Rendering.ExecutionEvidence? ExecutionEvidence { get; set; }
    [JsonPropertyName("context_after")] public SolbeRa.Rendering.ExecutionContextPrecondition? ContextAfter { get; set; }
    [JsonPropertyName("execution_source")] public ExecutionSourceReference? ExecutionSource { get; set; }
    [JsonPropertyName("started_at")] public string? StartedAt { get; set; }
    /// <summary>
    /// Stamped from the UTC clock when the receipt object is constructed, in the round-trip "O"
    /// format; Create does not override it.
    /// </summary>
    [JsonPropertyName("completed_at")] public string CompletedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");
    [JsonPropertyName("change_tracking")] public string? ChangeTracking { get; set; }
    [JsonPropertyName("rolled_back_transactions")] public object? RolledBackTransactions { get; set; }

    /// <summary>
    /// Copies all six identity fields, AttemptId included, so a receipt records the specific
    /// attempt even though SameLogicalOperation ignores it.
    /// </summary>
    internal static OperationReceipt Create(
        OperationIdentity identity, string outcome, object? result, string? error, object? changes, string? startedAt,
        SolbeRa.Rendering.ExecutionEvidence? executionEvidence = null,
        SolbeRa.Rendering.ExecutionContextPrecondition? contextAfter = null,
        ExecutionSourceReference? executionSource = null,
        string? changeTracking = null,
        object? rolledBackTransactions = null) =>
        new()
        {
            ProtocolVersion = identity.ProtocolVersion,
            TurnId = identity.TurnId,
            ActionId = identity.ActionId,
            OperationId = identity.OperationId,
            AttemptId = identity.AttemptId,
            PayloadHash = identity.PayloadHash,
            Outcome = outcome,
            Result = result,
            Error = error,
            Changes = changes,
            StartedAt = startedAt,
            ExecutionEvidence = executionEvidence,
            ContextAfter = contextAfter,
            ExecutionSource = executionSource,
            ChangeTracking = changeTracking,
            RolledBackTransactions = rolledBackTransactions
        };
}

/// <summary>
/// A new entry starts in the AcceptedClient phase, with UpdatedAt taken from the clock at
/// construction; the remaining fields stay empty until the caller sets them.
/// </summary>
internal sealed class OperationJournalEntry
{
    [JsonPropertyName("identity")] public OperationIdentity Identity { get; set; } = new();
    [JsonPropertyName("request_id")] public string RequestId { get; set; } = "";
    [JsonPropertyName("phase")] public string Phase { get; set; } = OperationPhases.AcceptedClient;
    [JsonPropertyName("process_instance_id")] public string ProcessInstanceId { get; set; } = "";
    [JsonPropertyName("process_id")] public int ProcessId { get; set; }
    [JsonPropertyName("process_started_at")] public string ProcessStartedAt { get; set; } = "";
    [JsonPropertyName("receipt")] public OperationReceipt? Receipt { get; set; }
    [JsonPropertyName("receipt_hash")] public string? ReceiptHash { get; set; }
    [JsonPropertyName("execution_source")] public ExecutionSourceReference? ExecutionSource { get; set; }
    [JsonPropertyName("unknown_checkpoint")] public OperationUnknownCheckpoint? UnknownCheckpoint { get; set; }
    [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");
}

internal sealed class OperationUnknownCheckpoint
{
    /// <summary>
    /// The defaults describe a started operation that has no terminal receipt and is waiting for
    /// reconciliation; DetectedAt is stamped at construction.
    /// </summary>
    [JsonPropertyName("schema_version")] public string SchemaVersion { get; set; } = "kuki-operation-unknown/1";
    [JsonPropertyName("state")] public string State { get; set; } = "waiting_for_reconciliation";
    [JsonPropertyName("reason")] public string Reason { get; set; } = "started_without_terminal_receipt";
    [JsonPropertyName("detected_at")] public string DetectedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");
    [JsonPropertyName("changes")] public object? Changes { get; set; }
    [JsonPropertyName("execution_evidence")] public SolbeRa.Rendering.ExecutionEvidence? ExecutionEvidence { get; set; }
    [JsonPropertyName("context_after")] public SolbeRa.Rendering.ExecutionContextPrecondition? ContextAfter { get; set; }
    [JsonPropertyName("execution_source")] public ExecutionSourceReference? ExecutionSource { get; set; }
}

internal sealed class OperationBeginResult
{
    internal OperationBeginStatus Status { get; set; }
    internal OperationJournalEntry Entry { get; set; } = new();
}

/// <summary>
/// Read-only once built: the constructor fixes all three values.
/// </summary>
internal sealed class JournalAvailability
{
    internal JournalAvailability(bool available, bool repaired, string? error)
    {
        Available = available;
        Repaired = repaired;
        Error = error;
    }

    internal bool Available { get; }
    internal bool Repaired { get; }
    internal string? Error { get; }
}
