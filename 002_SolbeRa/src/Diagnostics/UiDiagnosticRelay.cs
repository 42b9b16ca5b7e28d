/*
 * Turns a JSON diagnostic sent by the embedded web view into a UiDiagnosticReport. TryCreate
 * rejects the whole message unless it is an object with a well-formed diagnostic_id and kind, and
 * the kind is one of the allowed values. Metadata fields are then checked one by one and dropped
 * without notice when they are missing, of the wrong JSON type, or outside their allowed set or
 * range. The fields that survive become name=value pairs joined by spaces into Details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using SolbeRa.Rpc;

namespace SolbeRa.Diagnostics;

internal readonly struct UiDiagnosticReport
{
    internal UiDiagnosticReport(string diagnosticId, string kind, string details)
    {
        DiagnosticId = diagnosticId;
        Kind = kind;
        Details = details;
    }

    internal string DiagnosticId { get; }
    internal string Kind { get; }
    internal string Details { get; }
}

internal static class UiDiagnosticRelay
{
    /// <summary>
    /// Ordinal comparison makes every set case-sensitive: kind "Error" is rejected, while
    /// error_name "Error" is accepted.
    /// </summary>
    private static readonly HashSet<string> AllowedKinds = new(StringComparer.Ordinal)
    {
        "core-timeout", "blank-ui", "error", "reject",
    };
    private static readonly HashSet<string> AllowedReadyStates = new(StringComparer.Ordinal)
    {
        "loading", "interactive", "complete", "unknown",
    };
    private static readonly HashSet<string> AllowedErrorNames = new(StringComparer.Ordinal)
    {
        "Error", "EvalError", "RangeError", "ReferenceError", "SyntaxError", "TypeError", "URIError", "AggregateError",
    };

    internal static bool TryCreate(JsonElement root, out UiDiagnosticReport report)
    {
        report = default;
        // The checks short-circuit in order, so kind is tested against the set only after it has
        // passed the character rule and the 32-character limit.
        if (root.ValueKind != JsonValueKind.Object
            || !TryReadIdentifier(root, "diagnostic_id", 64, out var diagnosticId)
            || !TryReadIdentifier(root, "kind", 32, out var kind)
            || !AllowedKinds.Contains(kind))
        {
            return false;
        }

        // Details always starts with this tag, even when metadata is absent, so a valid message
        // never yields an empty string.
        var fields = new List<string> { "source=embedded-webview" };
        if (root.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Object)
        {
            // Field order in Details follows these calls, not the JSON. Example: metadata
            // {"body_children":3,"ready_state":"complete","error_name":"Foo"} yields
            // "source=embedded-webview ready_state=complete body_children=3", and Foo is dropped
            // because it is not an allowed name.
            AddEnum(fields, metadata, "ready_state", AllowedReadyStates);
            AddEnum(fields, metadata, "error_name", AllowedErrorNames);
            AddBoolean(fields, metadata, "webview2");
            AddBoolean(fields, metadata, "splash_present");
            AddBoolean(fields, metadata, "splash_hidden");
            AddBoolean(fields, metadata, "recovery_shown");
            AddBoolean(fields, metadata, "core_ok");
            AddBoolean(fields, metadata, "tail_ok");
            AddBoolean(fields, metadata, "panel_hidden");
            AddInteger(fields, metadata, "body_children");
            AddInteger(fields, metadata, "local_storage_keys");
            AddInteger(fields, metadata, "viewport_width");
            AddInteger(fields, metadata, "viewport_height");
            AddInteger(fields, metadata, "panel_width");
            AddInteger(fields, metadata, "panel_height");
            AddInteger(fields, metadata, "text_length");
            AddInteger(fields, metadata, "error_line");
            AddInteger(fields, metadata, "error_column");
        }

        report = new UiDiagnosticReport(diagnosticId, kind, string.Join(" ", fields));
        return true;
    }

    private static bool TryReadIdentifier(JsonElement root, string name, int maximumLength, out string value)
    {
        value = "";
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var candidate = element.GetString();
        // Empty strings fail, and so do strings over the limit (64 for diagnostic_id, 32 for
        // kind). JSON null is already excluded by the String kind test.
        if (string.IsNullOrEmpty(candidate) || candidate.Length > maximumLength)
        {
            return false;
        }

        // Only ASCII letters, digits, underscore, hyphen and dot pass. A single other character,
        // such as a space or a non-Latin letter, rejects the whole value.
        foreach (var character in candidate)
        {
            var safe = character is >= 'a' and <= 'z'
                       || character is >= 'A' and <= 'Z'
                       || character is >= '0' and <= '9'
                       || character is '_' or '-' or '.';
            if (!safe)
            {
                return false;
            }
        }

        value = candidate;
        return true;
    }

    private static void AddEnum(ICollection<string> fields, JsonElement metadata, string name, ISet<string> allowed)
    {
        if (!metadata.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var value = element.GetString();
        // A value is written only when it matches the allowed set exactly, so free text from the
        // page does not reach Details through this method.
        if (value is not null && allowed.Contains(value))
        {
            fields.Add(name + "=" + value);
        }
    }

    private static void AddBoolean(ICollection<string> fields, JsonElement metadata, string name)
    {
        // The string "true" or the number 1 is ignored; only JSON true and false produce a field.
        if (!metadata.TryGetProperty(name, out var element)
            || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return;
        }

        fields.Add(name + "=" + (element.GetBoolean() ? "true" : "false"));
    }

    private static void AddInteger(ICollection<string> fields, JsonElement metadata, string name)
    {
        // TryGetInt32 fails on fractions such as 2.5 and on values beyond int. The range check
        // then keeps -1 through 1,000,000, so 2,000,000 or -5 is dropped.
        if (!metadata.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt32(out var value)
            || value < -1
            || value > 1_000_000)
        {
            return;
        }

        fields.Add(name + "=" + value.ToString(CultureInfo.InvariantCulture));
    }
}
