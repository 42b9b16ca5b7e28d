/*
 * Reads an optional context_precondition object out of a JSON message into typed fields, throwing
 * InvalidOperationException on the first field that breaks its rule and returning null when the
 * object is absent. Accepted hex values are lowercased, so later comparisons see one canonical
 * form. ExecutionContextObservation holds the same five fields as non-nullable values taken from
 * Revit state. ExecutionContextMatch carries a comparison outcome with a code and message.
 * BoundExecutionContext ties an observation to the Revit document and UI document it was read
 * from.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeRa.Rendering;

/// <summary>Optional pre-approval contract for write execution.</summary>
public sealed class ExecutionContextPrecondition
{
    /// <summary>
    /// FromMessage compares this ordinally, so a schema differing only in case or whitespace is
    /// rejected.
    /// </summary>
    internal const string CurrentSchema = "kuki-context-precondition/1";

    [JsonPropertyName("schema_version")]
    public string SchemaVersion { get; set; } = CurrentSchema;

    [JsonPropertyName("document_key")]
    public string DocumentKey { get; set; } = string.Empty;

    [JsonPropertyName("document_instance_key")]
    public string DocumentInstanceKey { get; set; } = string.Empty;

    [JsonPropertyName("view_id")]
    public long? ViewId { get; set; }

    [JsonPropertyName("selection_digest")]
    public string? SelectionDigest { get; set; }

    [JsonPropertyName("context_revision")]
    public long? ContextRevision { get; set; }

    /// <summary>
    /// The document key is required: if it is missing it reads as an empty string and fails the
    /// 64-character check. The instance key and the selection digest are optional, but if non-empty
    /// they must also be 64 hex characters.
    /// </summary>
    internal static ExecutionContextPrecondition? FromMessage(JsonElement message)
    {
        if (!message.TryGetProperty("context_precondition", out var raw)) return null;
        if (raw.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("context_precondition must be an object");
        var schema = ReadString(raw, "schema_version");
        var documentKey = ReadString(raw, "document_key");
        if (!string.Equals(schema, CurrentSchema, StringComparison.Ordinal)) throw new InvalidOperationException("unsupported context_precondition schema");
        // A SHA-256 hex digest is 64 characters, and Uri.IsHexDigit accepts both cases, so an
        // uppercase key passes here and is lowercased below.
        if (documentKey.Length != 64 || documentKey.Any(c => !Uri.IsHexDigit(c))) throw new InvalidOperationException("context_precondition document_key must be SHA-256");
        var instanceKey = ReadOptionalString(raw, "document_instance_key");
        if (!string.IsNullOrEmpty(instanceKey) && (instanceKey.Length != 64 || instanceKey.Any(c => !Uri.IsHexDigit(c)))) throw new InvalidOperationException("context_precondition document_instance_key must be SHA-256");
        long? viewId = null;
        // A JSON null leaves ViewId null, while fractional numbers, strings or values beyond the
        // long range make TryGetInt64 fail and throw.
        if (raw.TryGetProperty("view_id", out var rawView) && rawView.ValueKind != JsonValueKind.Null)
        { if (!rawView.TryGetInt64(out var value)) throw new InvalidOperationException("context_precondition view_id must be an integer"); viewId = value; }
        var selectionDigest = ReadOptionalString(raw, "selection_digest");
        if (!string.IsNullOrEmpty(selectionDigest) && (selectionDigest.Length != 64 || selectionDigest.Any(c => !Uri.IsHexDigit(c)))) throw new InvalidOperationException("context_precondition selection_digest must be SHA-256");
        long? contextRevision = null;
        // Zero is accepted as a revision; -1 throws.
        if (raw.TryGetProperty("context_revision", out var rawRevision) && rawRevision.ValueKind != JsonValueKind.Null)
        { if (!rawRevision.TryGetInt64(out var value) || value < 0) throw new InvalidOperationException("context_precondition context_revision must be a non-negative integer"); contextRevision = value; }
        return new ExecutionContextPrecondition
        {
            SchemaVersion = schema,
            DocumentKey = documentKey.ToLowerInvariant(),
            DocumentInstanceKey = instanceKey?.ToLowerInvariant() ?? string.Empty,
            ViewId = viewId,
            SelectionDigest = selectionDigest?.ToLowerInvariant(),
            ContextRevision = contextRevision
        };
    }

    /// <summary>
    /// Turns a missing or null property into an empty string, so required values can be checked by
    /// length alone.
    /// </summary>
    private static string ReadString(JsonElement value, string name)
    {
        var text = ReadOptionalString(value, name);
        return text ?? string.Empty;
    }
    /// <summary>
    /// Returns null for a missing or JSON-null property, and throws for any other non-string kind,
    /// so a numeric value is never coerced to text.
    /// </summary>
    private static string? ReadOptionalString(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var raw) || raw.ValueKind == JsonValueKind.Null) return null;
        if (raw.ValueKind != JsonValueKind.String) throw new InvalidOperationException($"context_precondition {name} must be a string");
        return raw.GetString();
    }
}

/// <summary>Comparable execution context captured from Revit state.</summary>
internal sealed class ExecutionContextObservation
{
    /// <summary>
    /// Unlike the precondition, each field here is non-nullable: strings start empty and numbers
    /// start at zero.
    /// </summary>
    internal string DocumentKey { get; set; } = string.Empty;
    internal string DocumentInstanceKey { get; set; } = string.Empty;
    internal long ViewId { get; set; }
    internal string SelectionDigest { get; set; } = string.Empty;
    internal long ContextRevision { get; set; }
}

/// <summary>
/// Holds a comparison outcome whose three values are fixed by the constructor and cannot change
/// afterwards.
/// </summary>
internal sealed class ExecutionContextMatch
{
    internal ExecutionContextMatch(bool matches, string code, string message)
    {
        Matches = matches;
        Code = code;
        Message = message;
    }
    internal bool Matches { get; }
    internal string Code { get; }
    internal string Message { get; }
}

/// <summary>Observed state selected before evaluation while proving identity.</summary>
internal sealed class BoundExecutionContext
{
    /// <summary>
    /// All three references are read-only after construction, so the observation stays paired with
    /// the document objects it was read from.
    /// </summary>
    internal BoundExecutionContext(Autodesk.Revit.DB.Document document, Autodesk.Revit.UI.UIDocument uiDocument, ExecutionContextObservation observation)
    {
        Document = document;
        UiDocument = uiDocument;
        Observation = observation;
    }
    internal Autodesk.Revit.DB.Document Document { get; }
    internal Autodesk.Revit.UI.UIDocument UiDocument { get; }
    internal ExecutionContextObservation Observation { get; }
}
