using System;
using System.Threading;

namespace SolbeRa.Diagnostics;

/// <summary>
/// Что и как долго занимало поток Revit прямо сейчас. Снимок пишется из фонового потока сторожа
/// — поэтому всё через Interlocked, без замков: заблокировавшийся UI-поток не должен заблокировать снимок.
/// </summary>
internal static class UiActivity
{
    /// <summary>
    /// Read by the watchdog thread without a lock; volatile so a value written on the UI thread is
    /// seen there without delay. Null means nothing is held right now.
    /// </summary>
    private static volatile string _currentKind;
    /// <summary>
    /// UTC ticks of the outermost Begin; 0 means no start is recorded, and then elapsed time is
    /// shown as -1 or counted as 0.
    /// </summary>
    private static long _currentStartedTicks;

    private static volatile string _lastKind;
    private static long _lastEndedTicks;
    private static long _lastDurationMs;

    /// <summary>
    /// Clamped to zero or more by SetQueueDepth, so the status line never shows a negative queue.
    /// </summary>
    private static int _queueDepth;          // сколько работ ждут вместе с текущей
    private static int _itemCount;           // всего работ за сессию
    private static long _totalBusyMs;        // суммарно мост держал UI-поток, мс

    // Глубина держания. Диалог в полку ставит свою защиту и, чтобы вход в Run не затёр чужую
    // запись, только отмечает, кого он запустил. Чеки снимают в начале и возвращают в конце,
    // и без этого счётчика конец ставил бы чеку не её, а уже вошедший за это время экран.
    private static int _depth;
    private static volatile string _innerKind;

    // Худшее удержание за сессию. Текущее и последнее живут секунды; худшее — единственное,
    // что переживает нужный момент, и оно же подтверждает, что разбор чеков был связан.
    private static long _worstMs;
    private static volatile string _worstKind;

    // Очередь чеков: сколько файлов в папке и сколько они весят — снимает отчётчик,
    // потому что сам по себе он в этой же папке и есть. Байты важнее счётчика: 80 файлов
    // папки — штатная норма, а 80 файлов и 300 МБ означают, что разбор придётся ждать.
    private static int _outboxFiles = -1;    // -1 — ещё ни разу не наблюдалась
    private static long _outboxBytes;
    private static long _outboxObservedTicks;

    /// <summary>Вошли в работу моста на UI-потоке. Парой к нему идёт End().</summary>
    internal static void Begin(string kind)
    {
        try
        {
            // Only the outermost entry starts the clock and names the work; a nested Begin keeps
            // the outer start so the whole hold is measured once.
            if (Interlocked.Increment(ref _depth) == 1)
            {
                Interlocked.Exchange(ref _currentStartedTicks, DateTime.UtcNow.Ticks);
                _currentKind = kind ?? "?";
                // Clears any inner name left over from an earlier hold, so it cannot show up under
                // the new outer work.
                _innerKind = null;
            }
            else
            {
                // вложенность: мост сам себя не зовёт, но Execute меняет и жизненный цикл страницы
                _innerKind = kind ?? "?";
            }
        }
        catch { }
    }

    /// <summary>Вышли. По последнему выходу отчитывается, сколько держали.</summary>
    internal static void End()
    {
        try
        {
            // An inner exit only clears the inner name. The hold is timed and counted only when
            // the depth returns to zero, so an unpaired End leaves the depth negative and the next
            // Begin no longer starts the clock.
            if (Interlocked.Decrement(ref _depth) > 0)
            {
                _innerKind = null;
                return;
            }

            var began = Interlocked.Read(ref _currentStartedTicks);
            var now = DateTime.UtcNow.Ticks;
            // A hold of 1.5 s gives now - began = 15,000,000 ticks, which is 1500 ms. A missing
            // start counts as 0 ms instead of the time since the tick epoch.
            var ms = began > 0 ? (long)TimeSpan.FromTicks(now - began).TotalMilliseconds : 0L;
            var finished = _currentKind;

            _lastKind = finished;
            _currentKind = null;
            _innerKind = null;
            // Reset before the last-hold fields are written. A snapshot taken between the steps
            // already sees the current kind as null and may show the previous last hold for a
            // moment.
            Interlocked.Exchange(ref _currentStartedTicks, 0);
            Interlocked.Exchange(ref _lastEndedTicks, now);
            Interlocked.Exchange(ref _lastDurationMs, ms);
            Interlocked.Add(ref _totalBusyMs, ms);
            Interlocked.Increment(ref _itemCount);

            // Read and write are not one atomic step. That is enough here because End runs only on
            // the UI thread, and the watchdog only reads.
            if (ms > Interlocked.Read(ref _worstMs))
            {
                Interlocked.Exchange(ref _worstMs, ms);
                _worstKind = finished;
            }
        }
        catch { }
    }

    /// <summary>Вошли в работу; выход — Dispose возвращённого Scope.</summary>
    internal static Scope Hold(string kind)
    {
        Begin(kind);
        return new Scope(entered: true);
    }

    /// <summary>
    /// A readonly struct, so the using pattern allocates nothing. A default Scope has _entered
    /// false, so its Dispose does not call End and the depth stays balanced.
    /// </summary>
    internal readonly struct Scope : IDisposable
    {
        private readonly bool _entered;
        internal Scope(bool entered) => _entered = entered;

        public void Dispose()
        {
            if (_entered) End();
        }
    }

    internal static void SetQueueDepth(int depth)
    {
        Interlocked.Exchange(ref _queueDepth, depth < 0 ? 0 : depth);
    }

    internal static void NoteOutbox(int files, long bytes)
    {
        Interlocked.Exchange(ref _outboxFiles, files);
        Interlocked.Exchange(ref _outboxBytes, bytes);
        Interlocked.Exchange(ref _outboxObservedTicks, DateTime.UtcNow.Ticks);
    }

    internal static long TotalBusyMs => Interlocked.Read(ref _totalBusyMs);

    /// <summary>Одна строка, готовая в «диагностику»: чем сейчас занят мост и что занимало последним.</summary>
    internal static string Snapshot()
    {
        try
        {
            var now = DateTime.UtcNow.Ticks;
            string now_part;
            var current = _currentKind;
            if (current != null)
            {
                var began = Interlocked.Read(ref _currentStartedTicks);
                var ms = began > 0 ? (long)TimeSpan.FromTicks(now - began).TotalMilliseconds : -1L;
                var inner = _innerKind;
                now_part = "занято=" + current + (inner == null ? "" : "/" + inner) + " уже " + ms + " мс";
            }
            else
            {
                var last = _lastKind;
                var ended = Interlocked.Read(ref _lastEndedTicks);
                now_part = last == null || ended == 0
                    ? "мост на UI-потоке ничего не делал"
                    : "простой; последним был " + last + " (" + Interlocked.Read(ref _lastDurationMs)
                      + " мс, закончился " + (long)TimeSpan.FromTicks(now - ended).TotalMilliseconds + " мс назад)";
            }

            // CompareExchange with equal values is used as an atomic read of an int. -1 means
            // NoteOutbox has never been called.
            var files = Interlocked.CompareExchange(ref _outboxFiles, 0, 0);
            string outbox;
            if (files < 0) outbox = "очередь чеков не наблюдалась";
            else
            {
                var observed = Interlocked.Read(ref _outboxObservedTicks);
                var age = observed > 0 ? (long)TimeSpan.FromTicks(now - observed).TotalSeconds : -1L;
                // Whole megabytes, rounded down: 314,572,800 bytes shows as 300 МБ, and anything
                // under 1 МБ shows as 0.
                outbox = "очередь чеков=" + files + " файлов/"
                         + (Interlocked.Read(ref _outboxBytes) / 1024 / 1024) + " МБ (замер " + age + " с назад)";
            }

            var worst = Interlocked.Read(ref _worstMs);
            // A hold that rounds to 0 ms never becomes the worst, so a session of very short holds
            // still reads as "no holds".
            var worst_part = worst <= 0
                ? " | удержаний за сессию не было"
                : " | худшее удержание за сессию=" + (_worstKind ?? "?") + " " + worst + " мс";

            return now_part
                   + worst_part
                   + " | в очереди=" + Interlocked.CompareExchange(ref _queueDepth, 0, 0)
                   + " | за сессию=" + Interlocked.CompareExchange(ref _itemCount, 0, 0) + " работ/"
                   + Interlocked.Read(ref _totalBusyMs) + " мс на UI-потоке"
                   + " | " + outbox;
        }
        catch (Exception exception)
        {
            // Diagnostics must never throw into the caller; a failure comes back as text in the
            // same line.
            return "снимок не снялся (" + exception.Message + ")";
        }
    }

    /// <summary>Только для тестов: снимок такой момент, какой хочешь уметь воспроизводить.</summary>
    internal static void ResetForTests()
    {
        _currentKind = null;
        _lastKind = null;
        Interlocked.Exchange(ref _currentStartedTicks, 0);
        Interlocked.Exchange(ref _lastEndedTicks, 0);
        Interlocked.Exchange(ref _lastDurationMs, 0);
        Interlocked.Exchange(ref _queueDepth, 0);
        Interlocked.Exchange(ref _itemCount, 0);
        Interlocked.Exchange(ref _totalBusyMs, 0);
        Interlocked.Exchange(ref _outboxFiles, -1);
        Interlocked.Exchange(ref _outboxBytes, 0);
        Interlocked.Exchange(ref _outboxObservedTicks, 0);
        Interlocked.Exchange(ref _depth, 0);
        Interlocked.Exchange(ref _worstMs, 0);
        _innerKind = null;
        _worstKind = null;
    }
}
