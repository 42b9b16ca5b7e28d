namespace SolbeRa.Rendering;

using Autodesk.Revit.UI;
using SolbeRa.Diagnostics;
using System.Text.Json.Serialization;

public sealed class UIUpdateService
{
    internal const int DefaultRevitThreadTimeoutMs = 60000;

    /// <summary>
    /// Returns the same exception so callers can write throw Logged(...). A logging failure is
    /// swallowed so it never replaces the timeout being reported.
    /// </summary>
    private static TimeoutException Logged(TimeoutException refusal)
    {
        try
        {
            BridgeLog.Warn("revit-queue", refusal.Message);
            BridgeLogShipper.Nudge();
        }
        catch { }

        return refusal;
    }

    /// <summary>
    /// Всё, что мы знаем о ситуации, когда дольше ждать нельзя: последний
    /// исход взведения внешнего события и состояние UI-потока. Снимок
    /// UI-потока может не ответить, тогда в сообщение идёт пометка об этом.
    /// </summary>
    private string StateOfTheWait()
    {
        string occupancy;
        try
        {
            occupancy = UiActivity.Snapshot();
        }
        catch
        {
            occupancy = "прибор UI-потока не ответил";
        }

        return $"взвод={_lastRaise}; UI-поток: {occupancy}";
    }

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly RevitExternalEventHandler _handler;
    private readonly ExternalEvent _externalEvent;
    private volatile string _lastRaise = "ещё не взводили";

    public UIUpdateService(RevitExternalEventHandler handler, ExternalEvent externalEvent)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
    }

    public async Task<ExecutionOutput> RunAsync(
        byte[] assemblyBytes,
        string expectedDocumentSessionId,
        int timeoutMs = 600_000,
        CancellationToken cancellationToken = default,
        Action<RevitExecutionStage>? onStage = null,
        ExecutionContextPrecondition? contextPrecondition = null,
        Action? persistStartedBeforeInvoke = null,
        SolbeRa.Execution.ReferenceProfileResolution? referenceProfile = null,
        Func<ExecutionOutput, Task>? onLateCompletion = null,
        bool captureNativeReferences = false)
    {
        if (assemblyBytes == null || assemblyBytes.Length == 0)
            throw new ArgumentException("Assembly bytes cannot be null or empty", nameof(assemblyBytes));
        if (timeoutMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        if (string.IsNullOrWhiteSpace(expectedDocumentSessionId))
            throw new ArgumentException(
                "Целевой документ не указан; обновите контекст модели.",
                nameof(expectedDocumentSessionId));

        using var timeout = new CancellationTokenSource();
        timeout.CancelAfter(timeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            // The gate admits one request at a time, and its wait shares the overall timeout, so
            // time spent queued behind another request counts against timeoutMs.
            await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancellation by the caller is rethrown as such; only the expiry of our own timeout
            // becomes a TimeoutException.
            cancellationToken.ThrowIfCancellationRequested();
            throw Logged(new TimeoutException(
                $"Execution did not enter the Revit queue within {timeoutMs}ms" +
                $" [{StateOfTheWait()}]"));
        }
        try
        {
            var handle = _handler.QueueExecution(
                assemblyBytes,
                expectedDocumentSessionId,
                contextPrecondition,
                persistStartedBeforeInvoke,
                referenceProfile: referenceProfile,
                captureNativeReferences: captureNativeReferences);
            Notify(onStage, RevitExecutionStage.Queued);
            // Cancellation can withdraw the work only while it has not started; after start the
            // callback does nothing and the stage is not reported.
            using var registration = linked.Token.Register(() =>
            {
                if (handle.TryCancelBeforeStart())
                    Notify(onStage, RevitExecutionStage.CancelledBeforeStart);
            });
            try
            {
                await EnsureEventScheduledAsync(handle, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Once the handler has started, cancellation of scheduling is swallowed and the
                // method falls through to wait for the real outcome, because committed
                // transactions cannot be retried.
                if (!handle.HasStarted)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw Logged(new TimeoutException(
                        $"Execution was cancelled before it started after waiting {timeoutMs}ms" +
                        $" [{StateOfTheWait()}]"));
                }
            }
            try
            {
                // A fresh ceiling of timeoutMs starts here, so the total wait can reach roughly
                // twice timeoutMs after admission through the gate.
                var output = await AwaitWithDeadlineAsync(
                    handle, timeoutMs, "исполнение кода", cancellationToken, onLateCompletion).ConfigureAwait(false);
                Notify(onStage, RevitExecutionStage.Completed);
                return output;
            }
            catch (TaskCanceledException)
            {
                // Ждать можно только пока Ревит не начал работу.
                // Взяв внешнее событие в работу, мы обязаны дождаться
                // его точного исхода: AutoCommit может уже зафиксировать
                // транзакции, поэтому повтор небезопасен до подтверждённого
                // результата.
                cancellationToken.ThrowIfCancellationRequested();
                // Same path as the scheduling-phase timeout: a caller's own cancellation wins, and
                // anything else is reported as a timeout with the queue and UI-thread state
                // attached.
                throw Logged(new TimeoutException(
                    $"Execution was cancelled before it started after waiting {timeoutMs}ms" +
                    $" [{StateOfTheWait()}]"));
            }
        }
        finally
        {
            // Released in every path, including timeouts, so a stuck request cannot block later
            // ones beyond its own deadline.
            _gate.Release();
        }
    }

    public async Task<T> RunOnRevitThreadAsync<T>(
        Func<UIApplication, T> action,
        CancellationToken cancellationToken = default,
        int timeoutMs = DefaultRevitThreadTimeoutMs,
        string subject = "операция на потоке Ревита")
    {
        if (timeoutMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(timeoutMs));

        using var timeout = new CancellationTokenSource();
        timeout.CancelAfter(timeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            throw Logged(new TimeoutException(
                $"Очередь Ревита занята другой операцией дольше {timeoutMs} мс; «{subject}» не ставилась" +
                $" [{StateOfTheWait()}]"));
        }
        try
        {
            var handle = _handler.QueueAction(action);
            // Actions report no stages, so the cancellation callback only tries to withdraw
            // unstarted work.
            using var registration = linked.Token.Register(() => handle.TryCancelBeforeStart());
            try
            {
                await EnsureEventScheduledAsync(handle, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (!handle.HasStarted)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw Logged(new TimeoutException(
                        $"Ревит не принял «{subject}» к исполнению за {timeoutMs} мс" +
                        $" [{StateOfTheWait()}]"));
                }
            }
            // Actions get no late-completion handler; a result arriving after the ceiling is
            // dropped, and only its fault is observed.
            try
            {
                return await AwaitWithDeadlineAsync(
                    handle, timeoutMs, subject, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // Our own ceiling withdrew the unstarted work: a timeout, unless the caller cancelled.
                cancellationToken.ThrowIfCancellationRequested();
                throw Logged(new TimeoutException(
                    $"Ревит не взял операцию «{subject}» из очереди за {timeoutMs} мс" +
                    $" [{StateOfTheWait()}]"));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Ждёт ответа потока Ревита не дольше потолка.
    /// <para>
    /// Ожидание разрешается одним из трёх исходов — ответ, отмена вызывающим
    /// или таймаут. По истечении потолка запрос снимается, если Ревит ещё не
    /// начал работу; если начал, поздний ответ передаётся
    /// <c>onLateCompletion</c>, а не теряется.
    /// </para>
    /// <para>
    /// Потолок создаётся здесь, а не берётся у вызывающего.
    /// </para>
    /// </summary>
    private async Task<T> AwaitWithDeadlineAsync<T>(
        RevitWorkHandle<T> handle,
        int timeoutMs,
        string subject,
        CancellationToken cancellationToken,
        Func<T, Task>? onLateCompletion = null)
    {
        // The delay token lets a prompt answer cancel the timer instead of leaving it pending for
        // the full ceiling.
        var work = handle.Task;
        using var deadline = new CancellationTokenSource();
        var elapsed = Task.Delay(timeoutMs, deadline.Token);
        // Ожидание вторым делом после задачи: если ответ пришёл
        // одновременно с истечением потолка, он есть.
        var winner = await Task.WhenAny(work, elapsed).ConfigureAwait(false);
        // Reached when the ceiling elapsed first. The started flag is read before the cancel
        // attempt so the message and the late handoff reflect whether Revit had already taken the
        // work.
        if (winner != work)
        {
            bool started = handle.HasStarted;
            handle.TryCancelBeforeStart();
            // The late handler is attached only when work had started; unstarted work is withdrawn
            // by TryCancelBeforeStart and has no result to deliver.
            if (started && onLateCompletion != null)
            {
                // Если бы предохранитель только бросил ожидание,
                // принятая в работу операция могла завершиться позже
                // и её результат никогда не был бы записан.
                LateCompletionObserver.Observe(work, onLateCompletion);
            }
            // A caller cancellation still surfaces as OperationCanceledException after the late
            // handler is attached, so the result is persisted whichever way the wait ends.
            cancellationToken.ThrowIfCancellationRequested();

            // Наблюдение за возможным исключением задачи, чтобы оно
            // не превратилось в необработанное.
            _ = work.ContinueWith(
                static t => { _ = t.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            throw Logged(new TimeoutException(
                (started
                    ? $"Ревит начал операцию «{subject}», но не вернул её за {timeoutMs} мс"
                    : $"Ревит не взял операцию «{subject}» из очереди за {timeoutMs} мс")
                + $" [{StateOfTheWait()}]"));
        }
        // Ответ пришёл: потолок больше не нужен.
        deadline.Cancel();
        return await work.ConfigureAwait(false);
    }

    /// <summary>
    /// Hands a result that arrives after the timeout to the caller's handler, so work Revit already
    /// ran is still recorded.
    /// </summary>
    internal static class LateCompletionObserver
    {
        internal static Task Observe<T>(
            Task<T> work,
            Func<T, Task> callback)
        {
            if (work == null)
                throw new ArgumentNullException(nameof(work));
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            // Отказ внутреннего шага наблюдается ниже, чтобы он не стал
            // ничьим исключением задачи.
            var observer = work.ContinueWith(
                completed => callback(completed.Result),
                CancellationToken.None,
                TaskContinuationOptions.NotOnFaulted
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default).Unwrap();
            _ = observer.ContinueWith(
                static failed =>
                {
                    // Если и эта финализация упадёт, останется единственная
                    // запись в журнале: Ревит всё-таки мог изменить модель.
                    try
                    {
                        BridgeLog.Fatal(
                            "operation-journal",
                            "late execution completion could not be persisted: " +
                            BridgeLog.Flatten(failed.Exception));
                    }
                    catch
                    {
                        // Журнал не может обрушить позднюю публикацию.
                    }
                    _ = failed.Exception;
                },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return observer;
        }
    }

    /// <summary>
    /// Raises the external event for work already queued in the handler. It returns normally once
    /// the event is accepted, pending or the work has started, and otherwise withdraws the work and
    /// throws.
    /// </summary>
    private async Task EnsureEventScheduledAsync<T>(RevitWorkHandle<T> handle, CancellationToken cancellationToken)
    {
        // Исходы взведения не равноценны:
        //   Accepted и Pending — событие взведено или уже ждёт обработки,
        //   обработчик заберёт задачу из очереди;
        //   Denied — Revit отказывает во внешнем событии, например на время
        //   модального диалога; это краткий помеховый интервал, поэтому взвод
        //   повторяется один раз через 250 мс;
        //   прочие исходы — неудача: задача снимается, если ещё не начата.
        ExternalEventRequest raiseResult;
        try
        {
            raiseResult = _externalEvent.Raise();
            _lastRaise = raiseResult.ToString();
        }
        catch
        {
            // Сбой взведения приходит исключением. До старта задачу снимаем
            // и пропускаем исключение, иначе она осталась бы в очереди
            // навсегда; после старта ответ заберут по факту работы обработчика.
            _lastRaise = "взвод бросил исключение";
            if (!handle.HasStarted)
            {
                handle.TryCancelBeforeStart();
                throw;
            }
            return;
        }
        if (IsScheduled(raiseResult))
            return;

        if (raiseResult == ExternalEventRequest.Denied)
        {
            // Задача, уже начавшая выполняться, живёт до своего ответа:
            // отмена ожидания после старта — не повод её снимать.
            try
            {
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (handle.HasStarted)
            {
                return;
            }
            try
            {
                raiseResult = _externalEvent.Raise();
                _lastRaise = raiseResult.ToString();
            }
            catch
            {
                // Тот же отказ вторым взведением, что и первым: без захвата
                // задача висела бы в очереди.
                _lastRaise = "повторный взвод бросил исключение";
                if (!handle.HasStarted)
                {
                    handle.TryCancelBeforeStart();
                    throw;
                }
                return;
            }
            if (IsScheduled(raiseResult))
                return;
        }

        // Work can start between raises even when the last raise failed, so a started handle is
        // left alone rather than reported as unscheduled.
        if (handle.HasStarted)
            return;

        // Throw only when the withdrawal succeeded; if it lost the race to the handler starting,
        // the work runs and its result is awaited.
        if (handle.TryCancelBeforeStart())
        {
            throw new InvalidOperationException($"Failed to schedule ExternalEvent: {raiseResult}");
        }
    }

    private static bool IsScheduled(ExternalEventRequest result) =>
        result is ExternalEventRequest.Accepted or ExternalEventRequest.Pending;

    /// <summary>
    /// Stage callbacks are informational; any exception from them is discarded so reporting cannot
    /// change the execution outcome.
    /// </summary>
    private static void Notify(Action<RevitExecutionStage>? callback, RevitExecutionStage stage)
    {
        try { callback?.Invoke(stage); }
        catch { }
    }
}
