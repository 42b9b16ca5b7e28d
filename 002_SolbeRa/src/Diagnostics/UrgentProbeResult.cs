using System;

namespace SolbeRa.Diagnostics;

/// <summary>
/// Результат срочной проверки потока Revit. Это отдельное понятие от обычного
/// ответа движка: «не ответил за окно» и «не удалось проверить» — разные события,
/// и слить их в один false нельзя.
/// </summary>
internal readonly struct UrgentProbeResult
{
    private UrgentProbeResult(UrgentProbeState state, int elapsedMilliseconds, string failureType)
    {
        State = state;
        // Negative times, for example from a clock step, are stored as 0.
        ElapsedMilliseconds = Math.Max(0, elapsedMilliseconds);
        FailureType = failureType ?? "";
    }

    internal UrgentProbeState State { get; }

    internal int ElapsedMilliseconds { get; }

    internal string FailureType { get; }

    internal static UrgentProbeResult Responsive(int elapsedMilliseconds) =>
        new(UrgentProbeState.Responsive, elapsedMilliseconds, "");

    internal static UrgentProbeResult Silent(int elapsedMilliseconds) =>
        new(UrgentProbeState.Silent, elapsedMilliseconds, "");

    internal static UrgentProbeResult Closing() =>
        new(UrgentProbeState.Closing, 0, "");

    /// <summary>
    /// Only the type name is kept, not the message, so the result line stays short and holds no
    /// text from the exception.
    /// </summary>
    internal static UrgentProbeResult Failed(Exception exception) =>
        new(UrgentProbeState.Failed, 0, exception is null ? "UnknownException" : exception.GetType().Name);

    public override string ToString()
    {
        return State switch
        {
            UrgentProbeState.Responsive => "urgent=responsive elapsed_ms=" + ElapsedMilliseconds,
            UrgentProbeState.Silent => "urgent=silent elapsed_ms=" + ElapsedMilliseconds,
            UrgentProbeState.Closing => "urgent=closing",
            _ => "urgent=failed verdict=indeterminate exception=" + FailureType,
        };
    }
}
