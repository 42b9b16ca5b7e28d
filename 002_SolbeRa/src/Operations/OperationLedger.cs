/*
 * Defines how beginning an operation can resolve and the fixed outcome strings an operation may
 * end with.
 */
namespace SolbeRa.Operations;

internal enum OperationBeginStatus { Created = 0, InProgress = 1, TerminalReplay = 2 }

internal static class OperationOutcomes
{
    /// <summary>
    /// Each value comes from nameof, so it equals the constant's own name, and renaming a constant
    /// also changes the string it produces.
    /// </summary>
    internal const string RejectedBeforeExecution = nameof(RejectedBeforeExecution);
    internal const string CancelledBeforeStart  = nameof(CancelledBeforeStart);
    internal const string FailedBeforeCommit    = nameof(FailedBeforeCommit);
    internal const string RolledBack            = nameof(RolledBack);
    internal const string CommittedUnverified   = nameof(CommittedUnverified);
    internal const string CommittedVerified     = nameof(CommittedVerified);
    internal const string CommittedPartial      = nameof(CommittedPartial);
    internal const string RunningUnknown        = nameof(RunningUnknown);
}
