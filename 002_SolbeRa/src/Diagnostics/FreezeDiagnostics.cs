/*
 * Declares three small enums: a report severity scale, the result of a ship attempt, and the state
 * an urgent probe reports.
 */
namespace SolbeRa.Diagnostics
{
    internal enum FreezeReportLevel
    {
        Info = 0,
        Warn = 1,
        Fatal = 2,
    }

    internal enum ShipOutcome
    {
        Nothing = 0,
        Shipped = 1,
        RetryLater = 2,
        Disabled = 3,
    }

    internal enum UrgentProbeState
    {
        Responsive,
        Silent,
        Closing,
        Failed,
    }
}
