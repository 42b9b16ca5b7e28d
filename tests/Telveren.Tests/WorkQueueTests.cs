/*
 * Tests the queue that runs compiled skill code on Revit's external event, using an in-memory
 * document with one wall whose _mark parameter starts as A. Code is compiled by the island loader
 * into bytes and queued through UIUpdateService.RunAsync with the document's instance key. It runs
 * only when Pump raises pending events, as the host does when idle. The tests check returned
 * values and evidence, refusals before start, exceptions and proven rollbacks, the outcome mapper,
 * timeouts and cancellation before start, a work handle's single-owner rules, and automatic
 * answers to dialogs the code raises.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolbeRa.Execution;
using SolbeRa.Rendering;

namespace Telveren.Tests;

public class WorkQueueTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly UIApplication _app;
    private readonly Document _doc;
    private readonly Element _wall;
    private readonly Parameter _mark;
    private readonly UIUpdateService _service;

    public WorkQueueTests()
    {
        // Points XDG_DATA_HOME at this test's folder, so data-root paths resolve there during the
        // test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp.Path);
        var application = new Application("2026");
        _app = new UIApplication(new UIControlledApplication(new ControlledApplication("2026")), application);
        _doc = new Document(application, "Корпус 1", "/projects/k1.rvt");
        // The active view is part of the context snapshot; one test swaps it to break a
        // precondition.
        _app.ActiveUIDocument = new UIDocument(_doc) { ActiveView = _doc.Add(new View3D { Name = "{3D}" }, BuiltInCategory.OST_Views) };
        _wall = _doc.Add(new Element { Name = "Стена" }, BuiltInCategory.OST_Walls);
        _mark = _wall.AddParameter(new Parameter("Марка", StorageType.String, "A"));
        // Handler and event are bound to each other before the service gets them, so raising the
        // event reaches this handler.
        var handler = new RevitExternalEventHandler();
        var externalEvent = ExternalEvent.Create(handler);
        handler.BindEvent(externalEvent);
        _service = new UIUpdateService(handler, externalEvent);
    }

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Work must carry this key; RunAsync with any other key is refused before the code starts.
    /// </summary>
    private string Session => ExecutionContextGuard.CaptureDocumentInstanceKey(_doc);

    // The skill body becomes the entry's body; the island compiles it against the Revit API.
    private static byte[] Compile(string body)
    {
        // References every assembly of the running platform plus the RevitAPI and RevitAPIUI
        // copies in the test output folder.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
            .Concat(new[] { "RevitAPI.dll", "RevitAPIUI.dll" }.Select(f => Path.Combine(AppContext.BaseDirectory, f)));
        // The body is placed inside Execute(UIApplication app, Document doc), so it can use app
        // and doc and must return a value.
        string source = "using System; using Autodesk.Revit.DB; using Autodesk.Revit.UI;\n"
                        + "public static class Skill { public static object Execute(UIApplication app, Document doc) {\n" + body + "\n} }";
        Assert.True(RoslynIslandLoader.TryCompile(source, references, out var bytes, out var errors));
        Assert.Empty(errors);
        return bytes;
    }

    /// <summary>
    /// Builds code that finds the wall by UniqueId and sets its parameter inside one transaction.
    /// With a failure text it also posts an error failure, which the tests expect to roll the
    /// transaction back.
    /// </summary>
    private string SetMark(string value, string failure = null) =>
        "using (var t = new Transaction(doc, \"Марка\")) { t.Start(); doc.GetElement(\"" + _wall.UniqueId + "\").LookupParameter(\"Марка\").Set(\"" + value + "\");"
        + (failure == null ? "" : " doc.PostFailure(new FailureMessage(FailureSeverity.Error, \"" + failure + "\"));")
        + " t.Commit(); }";

    // The host's part: run raised events, as Revit does when idle, until the work answers.
    private T Pump<T>(Task<T> task)
    {
        // Up to 2000 passes 5 ms apart, about ten seconds; if the task is still not done,
        // GetResult then waits on it.
        for (int i = 0; !task.IsCompleted && i < 2000; i++)
        {
            ExternalEvent.RunRaised(_app);
            Thread.Sleep(5);
        }
        return task.GetAwaiter().GetResult();
    }

    [Fact]
    public void CompiledCodeRunsOnTheHostsEventAndReturnsItsValueAndEvidence()
    {
        // The snapshot taken before the run is the precondition, and a committing run leaves the
        // context revision one higher.
        var before = ExecutionContextGuard.CaptureSnapshot(_app);
        var stages = new List<RevitExecutionStage>();

        var output = Pump(_service.RunAsync(Compile(SetMark("B") + " return doc.Title;"), Session,
            onStage: stages.Add, contextPrecondition: before, captureNativeReferences: true));

        Assert.True(output.Success);
        Assert.Equal("Корпус 1", output.Output);
        Assert.Equal(("returned", "Committed"), (output.Evidence.Invocation, output.Evidence.TransactionStatus));
        // Even a committed transaction maps only to CommittedUnverified.
        Assert.Equal("CommittedUnverified", ExecutionOutcomeMapper.Map(output).Outcome);
        Assert.Equal("B", _mark.AsString());
        // With captureNativeReferences on, the output lists changed elements; the wall is the only
        // one, reported as modified.
        var changed = Assert.Single(output.Changes.NativeReferences);
        Assert.Equal((_wall.Id.Value, _wall.UniqueId, "modified"), (changed.ElementId, changed.UniqueId, changed.ChangeKind));
        Assert.Equal(Session, output.ExecutionDocumentInstanceKey);
        Assert.Equal(before.DocumentKey, output.ContextAfter.DocumentKey);
        Assert.Equal(before.ContextRevision + 1, output.ContextAfter.ContextRevision);
        // A clean run reports only Queued and then Completed to onStage.
        Assert.Equal(new[] { RevitExecutionStage.Queued, RevitExecutionStage.Completed }, stages);
    }

    [Fact]
    public void WorkForAnotherDocumentOrAChangedContextIsRefusedBeforeItStarts()
    {
        var bytes = Compile(SetMark("X") + " return null;");
        // A key that is not this document's is refused as document_session_mismatch, and the code
        // never starts.
        var wrongDocument = Pump(_service.RunAsync(bytes, new string('0', 64)));
        Assert.False(wrongDocument.Evidence.Started);
        Assert.Equal("document_session_mismatch", wrongDocument.Evidence.PreconditionFailure);

        // Changing the active view after the snapshot makes the context differ at start, so the
        // work is refused and the parameter stays A.
        var planned = ExecutionContextGuard.CaptureSnapshot(_app);
        _app.ActiveUIDocument.ActiveView = _doc.Add(new View3D { Name = "Разрез" }, BuiltInCategory.OST_Views);
        var moved = Pump(_service.RunAsync(bytes, Session, contextPrecondition: planned));
        Assert.Equal("view_changed_before_start", moved.Evidence.PreconditionFailure);
        Assert.Equal("FailedBeforeCommit", ExecutionOutcomeMapper.Map(moved).Outcome);
        Assert.Equal("A", _mark.AsString());
    }

    [Fact]
    public void AThrowingBodyIsUnknownAndAProvenRollbackIsRolledBack()
    {
        // An exception from the body gives Invocation threw with its message as Error, and the
        // mapper treats that as RunningUnknown.
        var threw = Pump(_service.RunAsync(Compile("throw new InvalidOperationException(\"boom\");"), Session));
        Assert.Equal(("threw", "boom"), (threw.Evidence.Invocation, threw.Error));
        Assert.Equal("RunningUnknown", ExecutionOutcomeMapper.Map(threw).Outcome);

        // The posted error rolls the transaction back: the parameter stays A, the rollback is
        // proven, and the transaction is listed by name with its failure as Severity: message.
        var rolledBack = Pump(_service.RunAsync(Compile(SetMark("C", "Стена пересекает колонну") + " return null;"), Session));
        Assert.Equal("A", _mark.AsString());
        Assert.True(rolledBack.Evidence.RollbackProven);
        Assert.Equal("RolledBack", ExecutionOutcomeMapper.Map(rolledBack).Outcome);
        var transaction = Assert.Single(rolledBack.RolledBackTransactions);
        Assert.Equal("Марка", transaction.Transaction);
        Assert.Equal(new[] { "Error: Стена пересекает колонну" }, transaction.Failures);
    }

    [Fact]
    public async Task RunOnRevitThreadReturnsTheValueAndACancelBeforeStartWithdrawsTheWork()
    {
        // RunOnRevitThreadAsync runs the delegate on the next raised event and returns its value.
        Assert.Equal("Корпус 1", Pump(_service.RunOnRevitThreadAsync(app => app.ActiveUIDocument.Document.Title)));
        // Unpicked work times out, also when its wait began behind another request at the gate.
        var first = _service.RunOnRevitThreadAsync(app => 1, timeoutMs: 300);
        var second = _service.RunOnRevitThreadAsync(app => 2, timeoutMs: 1000);
        await Assert.ThrowsAsync<TimeoutException>(() => first);
        await Assert.ThrowsAsync<TimeoutException>(() => second);
        // Raised events are run only after both timeouts have fired.
        ExternalEvent.RunRaised(_app);

        using var cancel = new CancellationTokenSource();
        var stages = new List<RevitExecutionStage>();
        var task = _service.RunAsync(Compile(SetMark("Z") + " return null;"), Session, cancellationToken: cancel.Token, onStage: stages.Add);
        // Waits up to about five seconds for the Queued stage, so the cancel hits work that is
        // queued but not started.
        for (int i = 0; i < 1000 && !stages.Contains(RevitExecutionStage.Queued); i++) Thread.Sleep(5);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
        // The raised event after cancelling must not run the withdrawn code: the parameter stays A
        // and the stages record CancelledBeforeStart.
        ExternalEvent.RunRaised(_app);
        Assert.Equal("A", _mark.AsString());
        Assert.Contains(RevitExecutionStage.CancelledBeforeStart, stages);
    }

    [Fact]
    public async Task AHandleHasExactlyOneOwner()
    {
        // SetResult before TryStart throws. After TryStart the pre-start exits fail, and only the
        // first completion wins.
        var started = new RevitWorkHandle<int>();
        Assert.Throws<InvalidOperationException>(() => started.SetResult(1));
        Assert.True(started.TryStart());
        Assert.False(started.TryCancelBeforeStart());
        Assert.False(started.TryRejectBeforeStart(0));
        Assert.True(started.TrySetResult(5));
        Assert.False(started.TrySetException(new Exception()));
        Assert.Equal((RevitWorkState.Completed, 5), (started.State, await started.Task));

        // Cancelling before start is final: TryStart then fails and the task is cancelled.
        var cancelled = new RevitWorkHandle<int>();
        Assert.True(cancelled.TryCancelBeforeStart());
        Assert.False(cancelled.TryStart());
        Assert.True(cancelled.Task.IsCanceled);

        var rejected = new RevitWorkHandle<int>();
        // Rejecting before start completes the task with the given value, here -1, instead of
        // faulting it.
        Assert.True(rejected.TryRejectBeforeStart(-1));
        Assert.False(rejected.TryStart());
        Assert.Equal((RevitWorkState.RejectedBeforeStart, -1), (rejected.State, await rejected.Task));
    }

    [Fact]
    public void OutcomeMapperLooksAtStartThenProvenRollbackThenReturn()
    {
        // Maps an output built from evidence alone. With null evidence, Success true gives
        // CommittedUnverified and false gives RunningUnknown.
        static string Map(ExecutionEvidence evidence, bool success = false) =>
            ExecutionOutcomeMapper.Map(new ExecutionOutput { Success = success, Evidence = evidence }).Outcome;
        // Returned evidence that claims RolledBack without proof still maps to
        // CommittedUnverified.
        var claimed = ExecutionEvidence.Returned();
        claimed.TransactionStatus = "RolledBack";

        Assert.Equal("CommittedUnverified", Map(null, success: true));
        Assert.Equal("RunningUnknown", Map(null));
        Assert.Equal("CommittedUnverified", Map(claimed));
        // A throwing body's outcome is not persisted as a terminal receipt.
        Assert.False(ExecutionOutcomeMapper.Map(new ExecutionOutput { Evidence = ExecutionEvidence.Threw() }).PersistTerminalReceipt);
    }

    [Fact]
    public void DialogsTheCodeRaisesAreCancelledByWholeListedIdOrDismissedWhenSwitchedOn()
    {
        // The code raises two dialogs and returns their two results joined by a comma.
        var bytes = Compile("return TaskDialog.Show(\"Dialog_Revit_DocWarn\", \"Файл изменён\") + \",\" + TaskDialog.Show(\"Dialog_Revit\", \"?\");");
        var answered = new List<string>();
        void OnAnswered(RevitDialogReport report) => answered.Add(report.DialogId + " " + report.Disposition);
        ExecDialogGuard.DialogAnswered += OnAnswered;
        try
        {
            // The list holds a wildcard, a prefix and the full id in lower case. Only the whole id
            // cancels a dialog, matched without regard to case, so the second dialog returns
            // Close.
            Environment.SetEnvironmentVariable("CYRETEC_AUTOCANCEL_DIALOG_IDS", "*, Dialog, dialog_revit_docwarn");
            Assert.Equal("Cancel,Close", Pump(_service.RunAsync(bytes, Session)).Output);
            // With auto-dismiss on, the unlisted dialog is cancelled too, and the nested guard
            // must not answer either dialog a second time.
            Environment.SetEnvironmentVariable("CYRETEC_DIALOG_AUTODISMISS", "yes");
            using (new ExecDialogGuard(_app)) // a nested guard answers each dialog once
                Assert.Equal("Cancel,Cancel", Pump(_service.RunAsync(bytes, Session)).Output);
            // The listed dialog is reported in both runs; the unlisted one is reported only once
            // dismissal is on.
            Assert.Equal(new[] { "Dialog_Revit_DocWarn auto-cancel-known", "Dialog_Revit_DocWarn auto-cancel-known", "Dialog_Revit auto-dismissed-cancel" }, answered);
        }
        finally
        {
            // The event and both variables are process-wide, so they are reset even when an
            // assertion fails.
            ExecDialogGuard.DialogAnswered -= OnAnswered;
            Environment.SetEnvironmentVariable("CYRETEC_AUTOCANCEL_DIALOG_IDS", null);
            Environment.SetEnvironmentVariable("CYRETEC_DIALOG_AUTODISMISS", null);
        }
    }
}
