using System;
using System.Text.Json;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using SolbeRa.Compat;
using System.Collections.Concurrent;

namespace SolbeRa.Rendering
{
    public sealed class RevitExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// At most 20 items per Revit callback; leftover work is picked up by raising the event
        /// again.
        /// </summary>
        internal const int BatchLimitPerExecute = 20;
        private ExternalEvent? _externalEvent;
        private readonly ConcurrentQueue<IRevitWorkItem> _workQueue = new();
        
        public string GetName() => "CYRETEC Renderer";

        internal void BindEvent(ExternalEvent ev) => _externalEvent = ev;

        /// <summary>
        /// Every Revit callback arrives here on the main thread. Any leftover or newly queued work
        /// triggers one more Raise rather than looping here.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                ExecuteQueue(app);
            }
            finally
            {
                // Workers may enqueue while Revit is busy after the batch has
                // drained. Decide and raise in the same ownership window so the
                // remaining work is picked up by one further callback.
                if (!_workQueue.IsEmpty)
                {
                    try { _externalEvent?.Raise(); }
                    catch { /* Another event may own the handler; never fail Revit. */ }
                }
            }
        }

        private void ExecuteQueue(UIApplication app)
        {
            // Ownership is one coherent batch, never an unbounded drain. Bound
            // the number of executions so a busy queue cannot monopolize the
            // single Revit thread.
            int executedInBatch = 0;
            while (executedInBatch < BatchLimitPerExecute && _workQueue.TryDequeue(out var item))
            {
                try
                {
                    // Depth is published before each item so diagnostics show work still waiting
                    // behind it.
                    Diagnostics.UiActivity.SetQueueDepth(_workQueue.Count);
                    Diagnostics.UiActivity.Begin(item.GetType().Name);
                    try { item.Execute(app); }
                    finally { Diagnostics.UiActivity.End(); }
                }
                catch (Exception workerException)
                {
                    // The item owns its compensation and normally publishes a
                    // failure before this point. This final boundary protects
                    // Revit from an implementation exception in a new item type.
                    try { item.FailQuietly(workerException); } catch { }
                    try
                    {
                        Diagnostics.BridgeLog.Warn(
                            "execute",
                            "элемент очереди отказал вне своего тела: " +
                            Diagnostics.BridgeLog.Flatten(workerException));
                    }
                    catch { }
                }
                // Counted even when the item throws, so a failing item still uses up batch
                // capacity and the bound holds.
                executedInBatch++;
            }
            // Final depth is reported after the batch; failures are swallowed because this runs
            // inside Revit's callback.
            try { Diagnostics.UiActivity.SetQueueDepth(_workQueue.Count); } catch { }
        }

        /// <summary>
        /// Only enqueues; the code runs on a later Execute callback. Nothing here raises the event,
        /// so the caller must raise it for the work to run.
        /// </summary>
        internal RevitWorkHandle<ExecutionOutput> QueueExecution(
            byte[] assemblyBytes,
            string? expectedDocumentSessionId,
            ExecutionContextPrecondition? contextPrecondition = null,
            Action? persistStartedBeforeInvoke = null,
            Execution.ReferenceProfileResolution? referenceProfile = null,
            bool captureNativeReferences = false)
        {
            var handle = new RevitWorkHandle<ExecutionOutput>();
            _workQueue.Enqueue(new CodeExecutionWorkItem(
                assemblyBytes,
                expectedDocumentSessionId,
                handle,
                contextPrecondition,
                persistStartedBeforeInvoke,
                referenceProfile,
                captureNativeReferences));
            return handle;
        }

        internal RevitWorkHandle<T> QueueAction<T>(Func<UIApplication, T> action)
        {
            var handle = new RevitWorkHandle<T>();
            _workQueue.Enqueue(new ActionWorkItem<T>(action, handle));
            return handle;
        }
    }
}
