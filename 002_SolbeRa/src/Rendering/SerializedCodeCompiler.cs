using SolbeRa.Execution;

namespace SolbeRa.Rendering;

/// <summary>
/// Сериалайзер компиляции, живущий в ходе: _render_3d, _preview и _generate
/// держат отдельные соединения, а Roslyn CPU-bound. Второй ход встаёт в
/// очередь под лимитом — иначе два HTTP-таймаута пережигают и здоровье,
/// и HTTP-нить.
/// </summary>
internal sealed class SerializedCodeCompiler
{
    internal const int DefaultCompileTimeoutMs = 120_000;

    /// <summary>
    /// Callers that give only the source get the reference profile dropped by the adapter
    /// constructor.
    /// </summary>
    private readonly Func<string, ReferenceProfileResolution, byte[]> _compile;
    /// <summary>
    /// One slot: at most one compilation runs at a time, including one left running after a
    /// timeout.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal SerializedCodeCompiler(Func<string, byte[]> compile)
        : this((source, _) => compile(source))
    {
    }

    internal SerializedCodeCompiler(
        Func<string, ReferenceProfileResolution, byte[]> compile)
    {
        _compile = compile ?? throw new ArgumentNullException(nameof(compile));
    }

    /// <summary>
    /// Ждать можно лишь за компиляцию ЭТОГО кода — поедающий CPU код не
    /// ждётся, чтобы не ронять здоровье ходом в снятом слоте.
    /// </summary>
    internal async Task<byte[]> CompileAsync(
        string source,
        int timeoutMs = DefaultCompileTimeoutMs)
    {
        return await CompileAsync(source, timeoutMs, null).ConfigureAwait(false);
    }

    internal async Task<byte[]> CompileAsync(
        string source,
        int timeoutMs,
        ReferenceProfileResolution? referenceProfile)
    {
        if (timeoutMs <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        // The same timeout is used twice: first for waiting on the gate, then for the compilation,
        // so a call can take up to twice timeoutMs in total.
        if (!await _gate.WaitAsync(timeoutMs).ConfigureAwait(false))
        {
            throw new TimeoutException(
                $"Компилятор занят другим ходом дольше {timeoutMs} мс; " +
                "этот код не компилировался");
        }

        // Runs on the thread pool so the deadline can fire while Roslyn is still busy; the running
        // task cannot be stopped.
        var work = Task.Run(() => _compile(source, referenceProfile!));
        var gateHandedOver = false;
        using var deadline = new CancellationTokenSource();
        try
        {
            // The delay's token is cancelled in finally, so a finished compile does not leave a
            // pending timer.
            var elapsed = Task.Delay(timeoutMs, deadline.Token);
            if (await Task.WhenAny(work, elapsed).ConfigureAwait(false) != work)
            {
                // Таймаут: слот НЕ возвращается сразу — иначе следующая компиляция
                // побежит параллельно с еще живущей первой и повторит исходную
                // деградацию "64 потока"; освобождение перепоручается завершению
                // этой работы.
                gateHandedOver = true;
                _ = work.ContinueWith(
                    t =>
                    {
                        // Reading Exception marks a fault as observed, so an abandoned compile's
                        // error is not reported as unobserved.
                        _ = t.Exception;
                        _gate.Release();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                throw new TimeoutException(
                    $"Компиляция не уложилась в {timeoutMs} мс и была оставлена доигрывать");
            }
            return await work.ConfigureAwait(false);
        }
        finally
        {
            deadline.Cancel();
            // On timeout the continuation owns the release, so the gate is released exactly once
            // on every path.
            if (!gateHandedOver) _gate.Release();
        }
    }
}
