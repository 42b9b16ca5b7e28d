namespace SolbeRa.Rendering;

/// <summary>
/// Владелец результата задачи Revit. Команда может завершить его только пока
/// Revit API доступен. Если внешняя команда истекла до старта, finalizer
/// владельца обязан сделать итог окончательным и отказать Revit в старте.
/// </summary>
internal sealed class RevitWorkHandle<T>
{
    /// <summary>
    /// Continuations run asynchronously so that completing the result never runs awaiting code
    /// inline on the thread that completed it.
    /// </summary>
    private readonly TaskCompletionSource<T> _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds a RevitWorkState value as an int so Interlocked can swap it; every transition starts
    /// only from Queued or Started.
    /// </summary>
    private int _state;

    internal Task<T> Task => _completion.Task;
    internal RevitWorkState State => (RevitWorkState)Volatile.Read(ref _state);
    /// <summary>
    /// Completed counts as started, so a finished job is never treated as still cancellable.
    /// </summary>
    internal bool HasStarted => State is RevitWorkState.Started or RevitWorkState.Completed;

    /// <summary>
    /// Ровно один путь владения: Revit может начать работу, внешний вызов может
    /// отменить её до старта, но события не переиспользуются после ответа.
    /// </summary>
    internal bool TryStart()
    {
        // Only the first caller that sees Queued wins; a later TryStart after a cancel or
        // reject returns false and Revit must not run the work.
        return Interlocked.CompareExchange(
            ref _state,
            (int)RevitWorkState.Started,
            (int)RevitWorkState.Queued) == (int)RevitWorkState.Queued;
    }

    internal bool TryCancelBeforeStart()
    {
        // Cancel and TryStart race on the same Queued value, so exactly one of them takes
        // ownership of the result.
        if (Interlocked.CompareExchange(
                ref _state,
                (int)RevitWorkState.CancelledBeforeStart,
                (int)RevitWorkState.Queued) != (int)RevitWorkState.Queued)
            return false;
        _completion.TrySetCanceled();
        return true;
    }

    /// <summary>
    /// Rejection finishes the task with a normal result instead of a cancel, so the caller receives
    /// an answer rather than an exception.
    /// </summary>
    internal bool TryRejectBeforeStart(T result)
    {
        if (Interlocked.CompareExchange(
                ref _state,
                (int)RevitWorkState.RejectedBeforeStart,
                (int)RevitWorkState.Queued) != (int)RevitWorkState.Queued)
            return false;
        _completion.TrySetResult(result);
        return true;
    }

    internal void SetResult(T result)
    {
        // Completing work that never started is a programming error, so it throws instead of
        // quietly returning false.
        if (Interlocked.CompareExchange(
                ref _state,
                (int)RevitWorkState.Completed,
                (int)RevitWorkState.Started) != (int)RevitWorkState.Started)
        {
            throw new InvalidOperationException(
                "Only started Revit work may complete");
        }

        _completion.TrySetResult(result);
    }

    internal void SetException(Exception error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        // A null error is rejected before the state changes, so a bad argument never leaves the
        // handle marked Completed without a result.
        if (Interlocked.CompareExchange(
                ref _state,
                (int)RevitWorkState.Completed,
                (int)RevitWorkState.Started) != (int)RevitWorkState.Started)
        {
            throw new InvalidOperationException(
                "Only started Revit work may fail");
        }

        _completion.TrySetException(error);
    }

    /// <summary>
    /// Завершает работу только если внешний вызов ещё не отменил её.
    /// Возврат false означает, что владельцем ответа остался канал отмены.
    /// </summary>
    internal bool TrySetResult(T result)
    {
        // False here means the state was not Started, for example because it was cancelled or
        // rejected, so that earlier path already owns the task's outcome.
        if (Interlocked.CompareExchange(
                ref _state,
                (int)RevitWorkState.Completed,
                (int)RevitWorkState.Started) != (int)RevitWorkState.Started)
            return false;
        return _completion.TrySetResult(result);
    }

    /// <summary>
    /// Завершает ошибкой только если внешний вызов ещё не отменил работу.
    /// </summary>
    internal bool TrySetException(Exception error)
    {
        if (error == null) throw new ArgumentNullException(nameof(error));
        // The null check runs first, so a bad argument never moves the handle out of Started.
        if (Interlocked.CompareExchange(
                ref _state,
                (int)RevitWorkState.Completed,
                (int)RevitWorkState.Started) != (int)RevitWorkState.Started)
            return false;
        return _completion.TrySetException(error);
    }
}
