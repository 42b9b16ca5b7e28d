/*
 * Captures a fingerprint of the active Revit context and later compares a stored fingerprint with
 * a fresh one to decide whether work planned earlier may still start. The fingerprint covers the
 * document identity, the document instance, the active view, the selection and the context
 * revision. CaptureBound reads the active UI document and builds an observation. CaptureSnapshot
 * turns that observation into a precondition to keep, and Match checks a kept precondition against
 * a later observation. Document identity is hashed from stable parts (owner family, project
 * information, path) and falls back to a per-object runtime GUID. Instance keys come from episode
 * GUIDs, which stay in a shared, locked dictionary until ForgetDocumentEpisode drops them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolbeRa.Compat;

namespace SolbeRa.Rendering;

internal static class ExecutionContextGuard
{
    /// <summary>
    /// Gives a document that has no stable parts a GUID tied to the Document object itself, and the
    /// entry goes away with that object.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, RuntimeDocumentIdentity> AnonymousDocumentIdentities = new();
    /// <summary>
    /// Maps a joined stable-parts key to an episode GUID, so separate Document objects for the same
    /// file share one instance key until the entry is removed; access is guarded by EpisodeLock.
    /// </summary>
    private static readonly Dictionary<string, string> DocumentEpisodes = new(StringComparer.Ordinal);
    private static readonly object EpisodeLock = new();

    private sealed class RuntimeDocumentIdentity
    {
        internal string Value { get; } = Guid.NewGuid().ToString("N");
    }

    internal static ExecutionContextPrecondition CaptureSnapshot(UIApplication app) =>
        ToPrecondition(CaptureBound(app).Observation);

    internal static BoundExecutionContext CaptureBound(UIApplication app)
    {
        if (app is null) throw new ArgumentNullException(nameof(app));
        var uiDocument = app.ActiveUIDocument;
        var document = uiDocument?.Document;
        // Both the UI document and its Document must exist, and a missing one throws rather than
        // producing an empty observation.
        if (uiDocument is null || document is null)
            throw new InvalidOperationException("Revit document is not open");

        // A missing active view is recorded as 0, so an expected ViewId of 0 matches any later
        // state that also has no view.
        var observation = new ExecutionContextObservation
        {
            DocumentKey = ComputeDocumentKey(document),
            DocumentInstanceKey = ComputeDocumentInstanceKey(document),
            ViewId = uiDocument.ActiveView is null ? 0L : RevitCompat.GetElementIdValue(uiDocument.ActiveView.Id),
            SelectionDigest = ComputeSelectionDigest(uiDocument),
            ContextRevision = DataExporter.GetContextRevision(document),
        };
        return new BoundExecutionContext(document, uiDocument, observation);
    }

    internal static ExecutionContextMatch Match(
        ExecutionContextPrecondition? expected,
        ExecutionContextObservation actual)
    {
        if (actual is null) throw new ArgumentNullException(nameof(actual));
        // A null precondition counts as a match, reported as legacy_unbound, so callers without a
        // binding still run.
        if (expected is null)
            return new ExecutionContextMatch(true, "legacy_unbound", "No context binding supplied");
        // Checks run in this order and the first mismatch is returned. The document key is always
        // compared, while the later checks are skipped when the expected value is null or empty.
        // For example, an expected ViewId of 123 against an actual 456 gives
        // view_changed_before_start.
        if (!string.Equals(expected.DocumentKey, actual.DocumentKey, StringComparison.OrdinalIgnoreCase))
            return new ExecutionContextMatch(
                false,
                "document_changed_before_start",
                "Active Revit document changed after planning");
        if (!string.IsNullOrEmpty(expected.DocumentInstanceKey) &&
            !string.Equals(expected.DocumentInstanceKey, actual.DocumentInstanceKey, StringComparison.OrdinalIgnoreCase))
            return new ExecutionContextMatch(
                false,
                "document_changed_before_start",
                "Active Revit document instance changed after planning");
        if (expected.ViewId.HasValue && expected.ViewId.Value != actual.ViewId)
            return new ExecutionContextMatch(
                false,
                "view_changed_before_start",
                "Active Revit view changed after planning");
        if (!string.IsNullOrEmpty(expected.SelectionDigest) &&
            !string.Equals(expected.SelectionDigest, actual.SelectionDigest, StringComparison.OrdinalIgnoreCase))
            return new ExecutionContextMatch(
                false,
                "selection_changed_before_start",
                "Revit selection changed after planning");
        // The same document, view and selection can still fail here when the context revision
        // moved, and this case reuses the document_changed_before_start code.
        if (expected.ContextRevision.HasValue &&
            expected.ContextRevision.Value != actual.ContextRevision)
            return new ExecutionContextMatch(
                false,
                "document_changed_before_start",
                "Revit document changed after planning");
        return new ExecutionContextMatch(true, "matched", "Execution context matched");
    }

    private static ExecutionContextPrecondition ToPrecondition(ExecutionContextObservation observation) =>
        new()
        {
            DocumentKey = observation.DocumentKey,
            DocumentInstanceKey = observation.DocumentInstanceKey,
            ViewId = observation.ViewId,
            SelectionDigest = observation.SelectionDigest,
            ContextRevision = observation.ContextRevision,
        };

    /// <summary>
    /// Collects identity parts that survive reopening the file. Each probe is wrapped separately so
    /// one failing Revit property does not lose the others, and an empty list means the document
    /// has no stable identity.
    /// </summary>
    private static List<string> StableParts(Document document)
    {
        var parts = new List<string>();
        try
        {
            // Saving to a new path changes PathName but preserves this family
            // identity. IsFamilyDocument can throw in contexts where the owner
            // family has not materialized; the Revit call owns that boundary.
            // simegen-disable-next-line SIMEGEN042
            if (document.IsFamilyDocument)
            {
                var family = document.OwnerFamily;
                if (!string.IsNullOrWhiteSpace(family?.UniqueId))
                    parts.Add("owner-family:" + family.UniqueId);
            }
        }
        catch
        {
            // No family owner identity.
        }

        try
        {
            var projectInfo = document.ProjectInformation;
            if (!string.IsNullOrWhiteSpace(projectInfo?.UniqueId))
                parts.Add("project-information:" + projectInfo.UniqueId);
        }
        catch
        {
            // Some document kinds do not expose project information.
        }

        // The path is normalized so letter case, surrounding spaces and slash direction do not
        // change the key.
        try
        {
            // simegen-disable-next-line SIMEGEN042
            if (!string.IsNullOrWhiteSpace(document.PathName))
                parts.Add("path:" + Normalize(document.PathName));
        }
        catch
        {
            // No path identity.
        }

        return parts;
    }

    private static string ComputeDocumentKey(Document document)
    {
        var stable = StableParts(document);
        // Without stable parts the key falls back to the runtime identity, so an untitled document
        // gets a key unique to this object instead of a hash of an empty string.
        if (stable.Count == 0)
            stable.Add("runtime:" + EpisodeIdentity(document));
        // Parts are joined in the fixed order StableParts adds them, e.g.
        // "project-information:X|path:c:/proj/a.rvt", then hashed.
        return Sha256(string.Join("|", stable));
    }

    private static string EpisodeIdentity(Document document)
    {
        var stable = StableParts(document);
        if (stable.Count == 0)
        {
            return AnonymousDocumentIdentities.GetValue(
                document,
                _ => new RuntimeDocumentIdentity()).Value;
        }

        var stableKey = string.Join("|", stable);
        // The lock makes the lookup and the insert one step, so concurrent callers for the same
        // file get the same GUID.
        lock (EpisodeLock)
        {
            if (!DocumentEpisodes.TryGetValue(stableKey, out var episode))
            {
                episode = Guid.NewGuid().ToString("N");
                DocumentEpisodes[stableKey] = episode;
            }

            return episode;
        }
    }

    /// <summary>
    /// After removal, the next EpisodeIdentity call for the same stable key creates a fresh GUID,
    /// so a precondition captured earlier fails its instance-key check. Documents without stable
    /// parts have no entry to remove.
    /// </summary>
    internal static void ForgetDocumentEpisode(Document document)
    {
        if (document is null) return;
        List<string> stable;
        try
        {
            stable = StableParts(document);
        }
        catch
        {
            return;
        }
        if (stable.Count == 0) return;

        var stableKey = string.Join("|", stable);
        lock (EpisodeLock)
        {
            DocumentEpisodes.Remove(stableKey);
        }
    }

    internal static string? CaptureDocumentInstanceKey(Document document) => ComputeDocumentInstanceKey(document);

    private static string? ComputeDocumentInstanceKey(Document document)
    {
        // A closed/reopened file or a new anonymous untitled document
        // intentionally receives a new key.
        return Sha256("runtime:" + EpisodeIdentity(document));
    }

    private static string ComputeSelectionDigest(UIDocument uiDocument)
    {
        try
        {
            // Ids are sorted numerically so the digest ignores selection order, and an empty
            // selection hashes the empty string.
            var ids = uiDocument.Selection.GetElementIds()
                .Select(RevitCompat.GetElementIdValue)
                .OrderBy(value => value)
                .Select(value => value.ToString(CultureInfo.InvariantCulture));
            return Sha256(string.Join(",", ids));
        }
        catch
        {
            // Any failure hashes the same fixed string, so two unavailable reads compare equal.
            return Sha256("selection-unavailable");
        }
    }

    private static string Normalize(string value) =>
        value.Trim().Replace('\\', '/').ToLowerInvariant();

    private static string Sha256(string value)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        // SHA-256 yields 32 bytes, written as 64 lowercase hex characters without dashes.
        return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
    }
}
