using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace SolbeRa.Rendering;

/// <summary>What the bridge reports about itself and about the model's state.</summary>
internal static class DataExporter
{
    private sealed class Counter
    {
        internal long Value;
    }

    // Per session: listening to its change events; per document: committed changes seen so far.
    private static readonly ConditionalWeakTable<Application, object> TrackedSessions = new();
    private static readonly ConditionalWeakTable<Document, Counter> Revisions = new();

    /// <summary>The bridge assembly's informational version, read once.</summary>
    internal static string BridgeVersion { get; } =
        typeof(DataExporter).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>
    /// How many committed changes of this document the bridge has seen. Counting starts with the
    /// first call for the document's session; a different value means the model changed in between.
    /// </summary>
    internal static long GetContextRevision(Document document)
    {
        TrackedSessions.GetValue(document.Application, session =>
        {
            session.DocumentChanged += OnDocumentChanged;
            return new object();
        });
        return Interlocked.Read(ref Revisions.GetOrCreateValue(document).Value);
    }

    private static void OnDocumentChanged(object? sender, DocumentChangedEventArgs e) =>
        Interlocked.Increment(ref Revisions.GetOrCreateValue(e.GetDocument()).Value);
}
