using Autodesk.Revit.DB.Events;
using SolbeRa.IFC.Common;

namespace SolbeRa.IFC.Extraction;

/// <summary>
/// Collects DocumentChangedEventArgs from Revit and fires a single batched
/// onBatch callback on a thread-pool thread.
///
/// Design constraints that MUST be respected:
///
/// 1. DO NOT use async/await inside DocumentChanged handlers — Revit will stall
///    the UI thread while the awaited Task is still running.
///
/// 2. If the document is workshared, SKIP reactive validation entirely.
///    Syncing a workshared model auto-fires DocumentChanged thousands of times
///    and would overwhelm the socket channel.
///    A single message is emitted on the first workshared event.
///
/// 3. Debounce window: 250 ms.  Every new event restarts the timer; the batch
///    is flushed once no event has arrived for the whole window.
///
/// 4. Maximum batch window: 2 seconds.  If events have been arriving continuously
///    for 2 s without a 250 ms quiet gap, the buffer flushes anyway
///    to prevent unbounded memory growth during heavy drafting.
/// </summary>
public sealed class DocumentChangeBuffer : IDisposable
{
    // ── Constants ─────────────────────────────────────────────────────────────

    /// <summary>Debounce quiet window in ms.</summary>
    private const int DebounceMs = 250;

    /// <summary>Maximum batch accumulation window in ms (2 s).</summary>
    private const int MaxBatchWindowMs = 2_000;

    /// <summary>
    /// Hard cap on added and on modified element snapshots kept per batch.
    /// Snapshots beyond the cap are silently discarded.
    /// </summary>
    public const int MaxBatchSize = 1_000;

    // ── Fields ────────────────────────────────────────────────────────────────

    private readonly object _lock = new();
    /// <summary>
    /// All three pending lists are touched only under _lock, because the timer flushes them on a
    /// thread-pool thread.
    /// </summary>
    private readonly List<ElementSnapshot> _pendingAdded   = new();
    private readonly List<ElementSnapshot> _pendingModified = new();
    private readonly List<long>            _pendingDeleted  = new();

    private readonly System.Action<Common.ChangeSet> _onBatch;
    private readonly IFCDataExtractor  _extractor;
    private readonly System.Timers.Timer _debounceTimer;
    private readonly System.Action<string>? _uiMessageCallback;

    /// <summary>
    /// MaxValue marks an empty batch; the first event after a flush replaces it with the current
    /// UTC time.
    /// </summary>
    private DateTime _firstEventInBatch = DateTime.MaxValue;
    private bool     _worksharingWarned;
    private bool     _disposed;

    // ── Constructor ───────────────────────────────────────────────────────────

    /// <param name="onBatch">
    ///   Callback invoked on a thread-pool thread when the batch is ready.
    ///   Must not touch the Revit API.
    /// </param>
    /// <param name="extractor">IFCDataExtractor instance used to snapshot changed elements.</param>
    /// <param name="uiMessageCallback">
    ///   Optional callback for surfacing workshared-document notices to the UI / log.
    ///   Invoked at most once per buffer instance.
    /// </param>
    public DocumentChangeBuffer(
        System.Action<Common.ChangeSet> onBatch,
        IFCDataExtractor extractor,
        System.Action<string>? uiMessageCallback = null)
    {
        _onBatch          = onBatch  ?? throw new ArgumentNullException(nameof(onBatch));
        _extractor        = extractor ?? throw new ArgumentNullException(nameof(extractor));
        _uiMessageCallback = uiMessageCallback;

        // AutoReset is false so a quiet period produces exactly one flush; each new event stops
        // and restarts the timer.
        _debounceTimer = new System.Timers.Timer(DebounceMs)
        {
            AutoReset = false, // one-shot; we restart manually
        };
        _debounceTimer.Elapsed += (_, _) => TryFlush();
    }

    // ── Event handler ──

    /// <summary>
    /// Synchronous, non-blocking handler.  Collects added/modified/deleted IDs
    /// and (re)starts the debounce timer.
    /// </summary>
    public void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
    {
        // Events that arrive after Dispose are ignored, so the disposed timer is never restarted.
        if (_disposed) return;

        var doc = e.GetDocument();
        if (doc is null) return;

        // ── Workshared doc guard ──────────────────────────────────────────
        if (doc.IsWorkshared)
        {
            // The notice is sent at most once per buffer instance, even though workshared events
            // keep arriving.
            if (!_worksharingWarned)
            {
                _worksharingWarned = true;
                _uiMessageCallback?.Invoke(
                    "Обнаружена совместная работа (Worksharing). " +
                    "Реактивный мониторинг изменений отключён. " +
                    "Используйте кнопку «Проверить» для ручного запуска валидации.");
            }
            return; // do NOT accumulate events on workshared docs
        }

        // ── Changed element IDs ───────────────────────────────────────────
        var addedIds    = e.GetAddedElementIds();
        var modifiedIds = e.GetModifiedElementIds();
        var deletedIds  = e.GetDeletedElementIds();

        // Snapshot elements immediately — data may be invalidated after Regen
        var snapshotAdded    = _extractor.SnapshotElements(doc, addedIds);
        // Snapshots are taken on the Revit thread inside the handler, outside the lock, because
        // the Revit API must not be used from the timer thread.
        var snapshotModified = _extractor.SnapshotElements(doc, modifiedIds);

        lock (_lock)
        {
            var now = DateTime.UtcNow;
            if (_firstEventInBatch == DateTime.MaxValue)
                _firstEventInBatch = now;

            // Once a list reaches MaxBatchSize further snapshots are dropped; the count resets
            // only after a flush.
            foreach (var s in snapshotAdded)
                if (_pendingAdded.Count < MaxBatchSize)
                    _pendingAdded.Add(s);

            foreach (var s in snapshotModified)
                if (_pendingModified.Count < MaxBatchSize)
                    _pendingModified.Add(s);

            // Deleted elements have no Element object — store stable ID only
            foreach (var id in deletedIds) _pendingDeleted.Add(id.Value);

            // Max-window guard: if batch has been accumulating for > MaxBatchWindowMs,
            // flush now even if events keep coming in (heavy drafting case).
            var elapsed = (now - _firstEventInBatch).TotalMilliseconds;
            // With events every 100 ms the debounce never fires, so once 2000 ms have passed since
            // the first event the batch is flushed inline.
            if (elapsed >= MaxBatchWindowMs)
            {
                _debounceTimer.Stop();
                FlushLocked();
                return;
            }
        }

        // Restart debounce timer
        _debounceTimer.Stop();
        // Stop then Start resets the 250 ms countdown; a flush happens only after 250 ms with no
        // new events.
        _debounceTimer.Start();
    }

    // ── Flush ─────────────────────────────────────────────────────────────────

    private void TryFlush()
    {
        // This check is made without the lock, so a timer tick racing with Dispose can still run
        // one flush.
        if (_disposed) return;
        lock (_lock)
        {
            FlushLocked();
        }
    }

    /// <summary>
    /// Must be called while holding <see cref="_lock"/>.
    /// Builds the batch, clears pending lists, then fires on a thread-pool thread.
    /// After this method returns, the lists are empty and the batch object is
    /// fully owned by the thread-pool work item.
    /// </summary>
    private void FlushLocked()
    {
        // An empty batch sends no callback, for example when only workshared events arrived or a
        // max-window flush already emptied the lists.
        if (_pendingAdded.Count == 0 && _pendingModified.Count == 0 && _pendingDeleted.Count == 0)
            return;

        // The lists are copied before being cleared, so the callback owns its data while new
        // events refill the buffer.
        var cs = new Common.ChangeSet
        {
            Added      = new List<ElementSnapshot>(_pendingAdded),
            Modified   = new List<ElementSnapshot>(_pendingModified),
            DeletedIds = new List<long>(_pendingDeleted),
            CapturedAt = DateTime.UtcNow,
        };

        _pendingAdded.Clear();
        _pendingModified.Clear();
        _pendingDeleted.Clear();
        _firstEventInBatch = DateTime.MaxValue;

        // The callback runs off both the Revit thread and the lock, so a slow consumer delays
        // neither drafting nor the buffer.
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            try   { _onBatch(cs); }
            catch { /* swallow; an unhandled exception must not kill the thread-pool thread */ }
        });
    }

    // ── Dispose ───────────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _debounceTimer.Stop();
        _debounceTimer.Dispose();
    }
}
