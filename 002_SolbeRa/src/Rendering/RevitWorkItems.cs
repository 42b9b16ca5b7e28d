/*
 * Defines the units of work that run on Revit's API thread, each of which completes a
 * RevitWorkHandle exactly once. ActionWorkItem wraps a delegate. CodeExecutionWorkItem first
 * checks that there is an active document, that its session key matches and that the precondition
 * still holds, refusing through TryRejectBeforeStart on any failure. Only then does it call
 * TryStart, load the compiled bytes into a collectible AssemblyLoadContext and invoke the entry
 * method. While the entry runs it records DocumentChanged ids, and it always ends a started handle
 * with a result rather than an exception.
 */
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using SolbeRa.Execution;

namespace SolbeRa.Rendering;

/// <summary>One piece of work that RevitExternalEventHandler runs on Revit's thread.</summary>
internal interface IRevitWorkItem
{
    void Execute(UIApplication app);

    /// <summary>Publishes a failure that escaped Execute; never throws.</summary>
    void FailQuietly(Exception error);
}

/// <summary>
/// Runs its action only once its handle starts, and completes the handle with the action's value
/// or its error. A handle cancelled before start leaves the action unrun.
/// </summary>
internal sealed class ActionWorkItem<T> : IRevitWorkItem
{
    private readonly Func<UIApplication, T> _action;
    private readonly RevitWorkHandle<T> _handle;

    internal ActionWorkItem(Func<UIApplication, T> action, RevitWorkHandle<T> handle)
    {
        _action = action ?? throw new ArgumentNullException(nameof(action));
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
    }

    public void Execute(UIApplication app)
    {
        // TryStart decides, once, whether this item owns the handle. When it returns false the
        // action is never called and the handle is left as it is.
        if (!_handle.TryStart()) return;
        T value;
        try { value = _action(app); }
        catch (Exception error)
        {
            _handle.TrySetException(error);
            return;
        }
        // TrySetResult sits outside the try, so a throw from it is not reported as the action's
        // own error.
        _handle.TrySetResult(value);
    }

    public void FailQuietly(Exception error)
    {
        // The return value is ignored. A handle that is still queued is moved to started, so
        // TrySetException can complete it whether or not Execute got that far.
        _handle.TryStart();
        _handle.TrySetException(error);
    }
}

/// <summary>What the run changed, as the document's change events told it.</summary>
public sealed class ChangeManifest
{
    public List<long> AddedIds { get; set; } = new();
    public List<long> ModifiedIds { get; set; } = new();
    public List<long> DeletedIds { get; set; } = new();

    /// <summary>Set only when the caller asked for native references.</summary>
    public List<NativeElementReference>? NativeReferences { get; set; }
}

/// <summary>
/// Runs compiled code against the active document. The code follows the skills' source kind
/// "revit_execute_method_body": its entry is a public static method
/// <c>object Execute(UIApplication app, Document doc)</c> in any type of the assembly, whose body
/// is the skill's body and whose return value is the run's output.
/// Before start the work is refused when the active document's session is not the expected one
/// or the precondition no longer matches; after start it always completes its handle.
/// </summary>
internal sealed class CodeExecutionWorkItem : IRevitWorkItem
{
    private const string EntryName = "Execute";
    private readonly byte[] _assemblyBytes;
    /// <summary>
    /// Compared case-insensitively with the captured key, which is at least "". A null value here
    /// therefore never matches, and every run is refused as document_session_mismatch.
    /// </summary>
    private readonly string? _expectedDocumentSessionId;
    private readonly RevitWorkHandle<ExecutionOutput> _handle;
    private readonly ExecutionContextPrecondition? _precondition;
    private readonly Action? _persistStartedBeforeInvoke;
    private readonly bool _captureNativeReferences;

    internal CodeExecutionWorkItem(
        byte[] assemblyBytes,
        string? expectedDocumentSessionId,
        RevitWorkHandle<ExecutionOutput> handle,
        ExecutionContextPrecondition? contextPrecondition,
        Action? persistStartedBeforeInvoke,
        ReferenceProfileResolution? referenceProfile,
        bool captureNativeReferences)
    {
        _assemblyBytes = assemblyBytes;
        _expectedDocumentSessionId = expectedDocumentSessionId;
        _handle = handle;
        _precondition = contextPrecondition;
        _persistStartedBeforeInvoke = persistStartedBeforeInvoke;
        _captureNativeReferences = captureNativeReferences;
    }

    public void Execute(UIApplication app)
    {
        // Withdrawn before Revit got to it: nothing to do and nothing to answer.
        if (_handle.State != RevitWorkState.Queued) return;

        BoundExecutionContext bound;
        // An InvalidOperationException from the capture is read as "no active document". Any other
        // exception leaves Execute.
        try { bound = ExecutionContextGuard.CaptureBound(app); }
        catch (InvalidOperationException error)
        {
            Refuse("no_active_document", error.Message, "");
            return;
        }
        // A null instance key becomes "", so a refusal still records a session string.
        var session = ExecutionContextGuard.CaptureDocumentInstanceKey(bound.Document) ?? "";
        if (!string.Equals(session, _expectedDocumentSessionId, StringComparison.OrdinalIgnoreCase))
        {
            Refuse("document_session_mismatch", "The active Revit document is not the one the code was written for", session);
            return;
        }
        // The matcher's own Code and Message become the refusal's reason and error text.
        var match = ExecutionContextGuard.Match(_precondition, bound.Observation);
        if (!match.Matches)
        {
            Refuse(match.Code, match.Message, session);
            return;
        }
        // All checks above run before TryStart, so they refuse through TryRejectBeforeStart. A
        // handle withdrawn between the State check and this point gets no answer.
        if (!_handle.TryStart()) return;

        ExecutionOutput output;
        // Everything after TryStart ends in TrySetResult. An exception from Run becomes a failed
        // output with Threw evidence, and assembly_not_loadable and entry_not_found come back as
        // results with Rejected evidence even though the handle has started.
        try { output = Run(app, bound.Document, session); }
        catch (Exception error)
        {
            output = new ExecutionOutput { Success = false, Error = error.Message, OutputType = "error", Evidence = ExecutionEvidence.Threw() };
        }
        _handle.TrySetResult(output);
    }

    public void FailQuietly(Exception error)
    {
        _handle.TryStart();
        _handle.TrySetException(error);
    }

    private void Refuse(string reason, string message, string session) =>
        _handle.TryRejectBeforeStart(NotRun(reason, message, session));

    private static ExecutionOutput NotRun(string reason, string message, string session) => new()
    {
        Success = false,
        Error = message,
        OutputType = "error",
        Evidence = ExecutionEvidence.Rejected(reason),
        ExecutionDocumentInstanceKey = session,
    };

    private ExecutionOutput Run(UIApplication app, Document document, string session)
    {
        // Collectible, so Unload in the finally can release the run's assembly. Unload only begins
        // unloading, and anything still referencing the assembly, such as a returned value kept in
        // Output, keeps it loaded.
        var context = new AssemblyLoadContext("CYRETEC execution", isCollectible: true);
        try
        {
            MethodInfo? entry;
            try
            {
                // Takes the first type, in GetTypes order, that declares a public static
                // Execute(UIApplication, Document). The return type is not checked. GetTypes
                // throws ReflectionTypeLoadException when any type fails to load.
                entry = context.LoadFromStream(new MemoryStream(_assemblyBytes)).GetTypes()
                    .Select(t => t.GetMethod(EntryName, BindingFlags.Public | BindingFlags.Static, new[] { typeof(UIApplication), typeof(Document) }))
                    .FirstOrDefault(m => m != null);
            }
            catch (Exception error) when (error is BadImageFormatException or ReflectionTypeLoadException or FileLoadException)
            {
                return NotRun("assembly_not_loadable", error.Message, session);
            }
            if (entry is null)
                return NotRun("entry_not_found", "The compiled code has no public static Execute(UIApplication, Document)", session);

            var changes = new ChangeManifest();
            var committed = false;
            // Revit raises DocumentChanged once per committed change to any open document, so
            // events from other documents are skipped. A run that commits two transactions appends
            // ids twice, and the same id can appear more than once, which is why References
            // applies Distinct.
            void OnChanged(object? sender, DocumentChangedEventArgs e)
            {
                if (!ReferenceEquals(e.GetDocument(), document)) return;
                committed = true;
                changes.AddedIds.AddRange(e.GetAddedElementIds().Select(id => id.Value));
                changes.ModifiedIds.AddRange(e.GetModifiedElementIds().Select(id => id.Value));
                changes.DeletedIds.AddRange(e.GetDeletedElementIds().Select(id => id.Value));
            }

            object? value = null;
            Exception? thrown = null;
            ExecutionOutput? notStarted;
            // Created before the run and disposed in the finally. RolledBack is read only after
            // disposal.
            var guard = new ExecDialogGuard(app);
            try
            {
                // The subscription sits inside the try so the finally always removes it. The -=
                // works with a new delegate of the same local function because delegates compare
                // equal by target and method.
                app.Application.DocumentChanged += OnChanged;
                // A non-null result from the gate is returned as the run's output, and value and
                // thrown are not used. Otherwise the body ran and filled value or thrown.
                notStarted = DurableExecutionStartGate.Invoke(_persistStartedBeforeInvoke, () =>
                {
                    // Reflection wraps the entry's exception, so it is unwrapped here and Error
                    // carries the run's own message. Other errors from Invoke, such as an argument
                    // mismatch, are not caught here.
                    try { value = entry.Invoke(null, new object[] { app, document }); }
                    catch (TargetInvocationException error) { thrown = error.InnerException ?? error; }
                });
            }
            finally
            {
                app.Application.DocumentChanged -= OnChanged;
                guard.Dispose();
            }
            if (notStarted != null)
            {
                notStarted.ExecutionDocumentInstanceKey = session;
                return notStarted;
            }

            var evidence = thrown is null ? ExecutionEvidence.Returned() : ExecutionEvidence.Threw();
            // A change event wins over a rollback: a run that committed one transaction and rolled
            // back another reports Committed and RollbackProven stays false.
            if (committed) evidence.TransactionStatus = "Committed";
            else if (guard.RolledBack != null)
            {
                // Nothing reached the model and the guard saw the run's transaction roll back.
                evidence.TransactionStatus = "RolledBack";
                evidence.RollbackProven = true;
            }
            if (_captureNativeReferences) changes.NativeReferences = References(document, changes);

            // Success depends only on whether the entry threw, not on the transaction status.
            var output = new ExecutionOutput
            {
                Success = thrown is null,
                Error = thrown?.Message ?? "",
                Output = value,
                OutputType = thrown is null ? "object" : "error",
                Evidence = evidence,
                RolledBackTransactions = guard.RolledBack,
                Changes = changes,
                ChangeTracking = "document_changed",
                ExecutionDocumentInstanceKey = session,
            };
            // If the snapshot fails, ContextAfter stays unset and the output is still returned.
            try { output.ContextAfter = ExecutionContextGuard.CaptureSnapshot(app); }
            catch (InvalidOperationException) { /* the document closed during the run */ }
            return output;
        }
        finally
        {
            context.Unload();
        }
    }

    private static List<NativeElementReference> References(Document document, ChangeManifest changes)
    {
        NativeElementReference Reference(long id, string kind)
        {
            // Deleted ids are not looked up, so their UniqueId and CategoryId stay null. An added
            // or modified id whose element is gone by now, for example one created and then
            // deleted in the same run, also gets nulls.
            var element = kind == "deleted" ? null : document.GetElement(new ElementId(id));
            return new NativeElementReference { ElementId = id, UniqueId = element?.UniqueId, CategoryId = element?.Category?.Id.Value, ChangeKind = kind };
        }
        return changes.AddedIds.Distinct().Select(id => Reference(id, "added"))
            .Concat(changes.ModifiedIds.Distinct().Select(id => Reference(id, "modified")))
            .Concat(changes.DeletedIds.Distinct().Select(id => Reference(id, "deleted")))
            .ToList();
    }
}
