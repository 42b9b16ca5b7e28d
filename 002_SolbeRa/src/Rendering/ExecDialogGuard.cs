using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using SolbeRa.Diagnostics;
using SolbeRa.Execution;

namespace SolbeRa.Rendering
{
    /// <summary>
    /// Protection for generated code running inside the editor.
    ///
    /// 1) Dialogs: a handler on UIApplication.DialogBoxShowing. Dialog ids
    ///    listed in the CYRETEC_AUTOCANCEL_DIALOG_IDS environment variable (CSV)
    ///    are cancelled. Inside an owned scope, with auto-dismiss enabled via
    ///    CYRETEC_DIALOG_AUTODISMISS, other dialogs are answered with the first
    ///    accepted candidate button. Otherwise the dialog is left alone and
    ///    reported through the UnhandledDialog event.
    ///
    /// 2) Failures: subscribes to Application.FailuresProcessing; for failures
    ///    raised in a transaction that AgentFailurePolicy considers ours, warnings
    ///    are deleted and, when AgentFailurePolicy decides so, the transaction is
    ///    rolled back. Rolled-back transactions are collected for RolledBack.
    ///
    /// Nested guards share a thread-static depth counter; the log is reset when
    /// the outermost guard is created and handed over when it is disposed.
    /// </summary>
    internal sealed class ExecDialogGuard : IDisposable
    {
        private readonly UIApplication _app;
        /// <summary>
        /// Thread-static because the API raises its events on its own thread; the count lets nested
        /// guards share one log, which is reset only at depth 0.
        /// </summary>
        [ThreadStatic] private static int _ownedScopeDepth;
        [ThreadStatic] private static List<RolledBackTransaction> _rolledBackLog;
        [ThreadStatic] private static string _lastTransaction;

        /// <summary>Transactions that had errors while a guard was active.
        /// null when none. Set when the outermost guard is disposed.</summary>
        public List<RolledBackTransaction> RolledBack { get; private set; }

        /// <summary>
        /// Fired (on the API thread) when a dialog was not answered: either no
        /// owned scope with auto-dismiss was active, or no override succeeded.
        /// </summary>
        internal static event Action<RevitDialogReport> UnhandledDialog;

        /// <summary>Fired (on the API thread) when a dialog was answered, either
        /// by the auto-cancel list or by auto-dismiss.</summary>
        internal static event Action<RevitDialogReport> DialogAnswered;

        public ExecDialogGuard(UIApplication app)
        {
            _app = app;
            // Only the outermost guard clears state, so an inner guard never wipes rollbacks that
            // an enclosing guard has already collected.
            var outermost = _ownedScopeDepth == 0;
            if (outermost) { _rolledBackLog = null; _lastTransaction = null; }
            _ownedScopeDepth++;
            // The handlers are static and shared: only the outermost guard subscribes them.
            if (!outermost) return;
            _app.DialogBoxShowing += OnDialog;
            // A failure here still leaves the dialog handler attached, so dialogs keep being
            // guarded when failure processing cannot be hooked.
            try { _app.Application.FailuresProcessing += OnFailures; } catch { }
        }

        internal static void OnDialog(object sender, DialogBoxShowingEventArgs e)
        {
            // Every read of the event args is wrapped, so a throwing property leaves a blank field
            // instead of aborting the handler and leaving the dialog unanswered.
            var id = "";
            // Defaults to 2, the TaskDialogResult Cancel code, which is the value tried by the
            // auto-cancel path.
            var result = 2; // Cancel
            try { id = e.DialogId ?? ""; } catch { }
            string cfg;
            // The variables are read on every dialog, so changes made while the process runs take
            // effect on the next dialog.
            try { cfg = Environment.GetEnvironmentVariable("CYRETEC_AUTOCANCEL_DIALOG_IDS"); }
            catch { cfg = null; }
            string autoDismissSetting;
            try { autoDismissSetting = Environment.GetEnvironmentVariable("CYRETEC_DIALOG_AUTODISMISS"); }
            catch { autoDismissSetting = null; }
            bool autoCancel;
            try { autoCancel = ExecDialogPolicy.ShouldAutoCancel(id, cfg); }
            catch { autoCancel = false; }
            var report = new RevitDialogReport { DialogId = id };
            try { report.Kind = e.GetType().Name; } catch { }
            try
            {
                if (e is Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs tdArgs)
                    report.Message = tdArgs.Message ?? "";
                else if (e is Autodesk.Revit.UI.Events.MessageBoxShowingEventArgs mbArgs)
                    report.Message = mbArgs.Message ?? "";
            }
            catch { }
            // Tags the dialog with the most recent transaction outcome recorded by OnFailures, for
            // example "Move → rollback".
            try { report.Transaction = _lastTransaction ?? ""; } catch { }
            if (autoCancel)
            {
                bool cancelled = false;
                try
                {
                    if (e is Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs) result = (int)TaskDialogResult.Cancel;
                    // OverrideResult returns false when the code is not accepted; the dialog then
                    // falls through to the auto-dismiss path below.
                    cancelled = e.OverrideResult(result);
                }
                catch { }
                if (cancelled)
                {
                    report.Disposition = "auto-cancel-known";
                    LogDialog(report, result);
                    try { DialogAnswered?.Invoke(report); } catch { }
                    return;
                }
            }
            bool auto;
            // Auto-dismiss needs both an active guard on this thread and the environment setting;
            // either one alone leaves the dialog untouched.
            try { auto = _ownedScopeDepth > 0 && DialogAnswerPolicy.AutoDismissEnabled(autoDismissSetting); }
            catch { auto = false; }
            if (!auto)
            {
                // Outside any owned scope: do NOT touch the dialog (could be the
                // user's own). Report it upward.
                report.Disposition = autoCancel ? "override-FAILED" : "observed-unhandled";
                LogDialog(report, result);
                try { UnhandledDialog?.Invoke(report); } catch { }
                return;
            }
            var dialogKind = DialogAnswerPolicy.DialogKind.Other;
            try
            {
                if (e is Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs) dialogKind = DialogAnswerPolicy.DialogKind.TaskDialog;
                else if (e is Autodesk.Revit.UI.Events.MessageBoxShowingEventArgs) dialogKind = DialogAnswerPolicy.DialogKind.MessageBox;
            }
            catch { }
            string answered = null;
            // Candidates are tried in policy order and the first accepted override wins; a
            // throwing candidate is skipped, not fatal.
            foreach (var name in DialogAnswerPolicy.CandidateNames(dialogKind))
            {
                try
                {
                    int code = dialogKind == DialogAnswerPolicy.DialogKind.TaskDialog
                        ? TaskDialogCode(name)
                        : DialogAnswerPolicy.Win32Code(name);
                    // Zero marks a name with no code for this dialog kind; it is never passed to
                    // OverrideResult.
                    if (code == 0) continue; // dialog has no such button/code
                    if (e.OverrideResult(code)) { answered = name; result = code; break; }
                }
                catch { /* try the next candidate */ }
            }
            if (answered == null)
            {
                report.Disposition = "override-FAILED";
                LogDialog(report, result);
                try { UnhandledDialog?.Invoke(report); } catch { }
            }
            else
            {
                report.Disposition = DialogAnswerPolicy.Dismissed(answered);
                LogDialog(report, result);
                try { DialogAnswered?.Invoke(report); } catch { }
            }
        }

        // Button name -> TaskDialogResult code: Ok=1, Cancel=2, No=7, Close=8.
        private static int TaskDialogCode(string name)
        {
            switch (name)
            {
                case "Cancel": return (int)TaskDialogResult.Cancel;
                case "No": return (int)TaskDialogResult.No;
                case "Close": return (int)TaskDialogResult.Close;
                case "Ok": return (int)TaskDialogResult.Ok;
                default: return 0;
            }
        }

        private static void LogDialog(RevitDialogReport report, int result)
        {
            // structured log alongside the per-user dialog_guard.log below.
            try
            {
                var logMsg = report.ToLogLine() + " result=" + result;
                // Only list-based cancels are logged at Info; auto-dismissed, failed and unhandled
                // dialogs are all logged at Warn.
                if (report.Disposition == "auto-cancel-known") BridgeLog.Info("dialog", logMsg);
                else BridgeLog.Warn("dialog", logMsg);
            }
            catch { }
            try
            {
                // The per-user file lives under Documents/CYRETEC/logs; the directory is created
                // on each call because it may have been deleted in between.
                var dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CYRETEC", "logs");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "dialog_guard.log"),
                    DateTime.Now.ToString("o") + "\t" + report.Disposition + "\tid=" + report.DialogId + "\tresult=" + result + "\n");
            }
            catch { /* diagnostics only */ }
        }

        internal static void OnFailures(object sender, FailuresProcessingEventArgs e)
        {
            try
            {
                var accessor = e.GetFailuresAccessor();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                string tx = null;
                try { tx = accessor.GetTransactionName(); } catch { }
                bool scope = _ownedScopeDepth > 0;
                bool owned = AgentFailurePolicy.IsOwnedByName(tx);
                // Exits before any warning is deleted, so transactions that are not ours keep
                // their failures for normal handling.
                if (AgentFailurePolicy.Decide(scope, owned, 0) == AgentFailureAction.NotOurs) return;
                int errBefore = 0;
                var failList = new List<string>();
                var warnList = new List<string>();
                var lateList = new List<string>();
                foreach (var m in accessor.GetFailureMessages())
                {
                    string desc = "";
                    try { desc = m.GetDescriptionText() ?? ""; } catch { }
                    FailureSeverity sev;
                    // If severity cannot be read, the message counts as an error, so it leans
                    // toward rollback rather than silent deletion.
                    try { sev = m.GetSeverity(); } catch { sev = FailureSeverity.Error; }
                    if (sev == FailureSeverity.Warning)
                    {
                        try { accessor.DeleteWarning(m); AgentFailurePolicy.AddText(warnList, desc); }
                        catch { AgentFailurePolicy.AddText(lateList, desc); }
                    }
                    else
                    {
                        errBefore++;
                        AgentFailurePolicy.AddText(failList, sev + ": " + desc);
                    }
                }
                bool hadErrors = errBefore > 0;
                var action = AgentFailurePolicy.Decide(scope, owned, errBefore);
                bool handling = false;
                try
                {
                    var opts = accessor.GetFailureHandlingOptions();
                    // Turning off forced modal handling keeps the failure dialog from blocking the
                    // run; clear-after-rollback is set only when errors exist.
                    opts.SetForcedModalHandling(false);
                    if (hadErrors)
                        opts.SetClearAfterRollback(true);
                    accessor.SetFailureHandlingOptions(opts);
                    handling = true;
                }
                catch { }
                // Errors are recorded only inside a guard, whatever the action decided, so
                // RolledBack can list transactions that were continued too.
                if (hadErrors && scope)
                {
                    try
                    {
                        (_rolledBackLog ?? (_rolledBackLog = new List<RolledBackTransaction>()))
                            .Add(new RolledBackTransaction { Transaction = tx ?? "", Failures = failList });
                    }
                    catch { }
                }
                // The result is set even when the options update failed; the handling flag only
                // affects the log level.
                e.SetProcessingResult(action == AgentFailureAction.RollBack
                    ? FailureProcessingResult.ProceedWithRollBack
                    : FailureProcessingResult.Continue);
                try { _lastTransaction = (tx ?? "") + " → " + (action == AgentFailureAction.RollBack ? "rollback" : "continue"); }
                catch { }
                try
                {
                    var summary = AgentFailurePolicy.Summary(tx, action, scope, warnList, lateList,
                        failList, handling, sw.ElapsedMilliseconds);
                    if (hadErrors || lateList.Count > 0 || !handling) BridgeLog.Warn("failures", summary);
                    else BridgeLog.Info("failures", summary);
                }
                catch { /* diagnostics only */ }
            }
            catch { /* never let guard logic break Regenerate */ }
        }

        public void Dispose()
        {
            // The guard on the counter keeps an extra Dispose from pushing depth below zero.
            if (_ownedScopeDepth > 0) _ownedScopeDepth--;
            if (_ownedScopeDepth == 0)
            {
                var log = _rolledBackLog;
                // An empty log becomes null, so callers can test RolledBack for null alone; inner
                // guards always leave it null.
                RolledBack = (log != null && log.Count > 0) ? _rolledBackLog : null;
                _rolledBackLog = null;
                // The outermost guard removes the handlers; inner guards never added them.
                try { _app.DialogBoxShowing -= OnDialog; } catch { }
                try { _app.Application.FailuresProcessing -= OnFailures; } catch { }
            }
        }
    }
}
