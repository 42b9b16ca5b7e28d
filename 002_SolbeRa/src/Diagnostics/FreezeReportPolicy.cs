/*
 * Maps the outcome of an urgent probe of the Revit UI thread to a report level and a short area
 * tag. FreezeReportDecision carries that pair and refuses a null area.
 */
using System;

namespace SolbeRa.Diagnostics;

internal readonly struct FreezeReportDecision
{
    internal FreezeReportDecision(FreezeReportLevel level, string area)
    {
        Level = level;
        Area = area ?? throw new ArgumentNullException(nameof(area));
    }

    internal FreezeReportLevel Level { get; }

    internal string Area { get; }
}

internal static class FreezeReportPolicy
{
    internal static FreezeReportDecision Decide(UrgentProbeState state)
    {
        // Only Silent is Fatal. Failed, and any state without its own arm, falls to the default
        // Warn arm as indeterminate.
        return state switch
        {
            UrgentProbeState.Responsive => new FreezeReportDecision(
                FreezeReportLevel.Warn,
                "ui-probe-responsive"),
            UrgentProbeState.Silent => new FreezeReportDecision(
                FreezeReportLevel.Fatal,
                "revit-ui-stall"),
            UrgentProbeState.Closing => new FreezeReportDecision(
                FreezeReportLevel.Info,
                "ui-probe-closing"),
            _ => new FreezeReportDecision(
                FreezeReportLevel.Warn,
                "ui-probe-indeterminate"),
        };
    }
}
