namespace SolbeRa.Rendering;

/// <summary>Pure outcome facts from a dynamic body and Revit transaction observation.</summary>
internal sealed class ExecutionOutcomeDecision
{
    internal ExecutionOutcomeDecision(
        string outcome,
        bool responseSuccess,
        bool persistTerminalReceipt)
    {
        Outcome = outcome;
        ResponseSuccess = responseSuccess;
        PersistTerminalReceipt = persistTerminalReceipt;
    }

    internal string Outcome { get; }
    internal bool ResponseSuccess { get; }
    internal bool PersistTerminalReceipt { get; }
}

internal static class ExecutionOutcomeMapper
{
    /// <summary>
    /// Order matters: not-started, then proven rollback, then returned body. Anything else,
    /// including a thrown body, is RunningUnknown and is not persisted as terminal.
    /// </summary>
    internal static ExecutionOutcomeDecision Map(ExecutionOutput output)
    {
        if (output is null) throw new System.ArgumentNullException(nameof(output));
        var evidence = output.Evidence;
        if (evidence is null)
        {
            // Compatibility only for an unconverted producer. New code must
            // provide evidence; here an unknown throw is never called failed.
            return output.Success ? Terminal("CommittedUnverified", true) : Unknown();
        }
        if (!evidence.Started)
            return Terminal("FailedBeforeCommit", false);
        // Both flags are needed; a status string alone does not prove rollback.
        if (evidence.RollbackProven &&
            string.Equals(evidence.TransactionStatus, "RolledBack", System.StringComparison.Ordinal))
            return Terminal("RolledBack", false);
        if (string.Equals(evidence.Invocation, "returned", System.StringComparison.Ordinal))
        {
            // A returned body is terminal but unverified; only a proved
            // rollback is rolled back; a thrown body remains unknown.
            return Terminal("CommittedUnverified", true);
        }
        return Unknown();
    }

    private static ExecutionOutcomeDecision Terminal(string outcome, bool responseSuccess) =>
        new(outcome, responseSuccess, true);

    /// <summary>
    /// PersistTerminalReceipt is false so no final receipt is written for an unresolved run.
    /// </summary>
    private static ExecutionOutcomeDecision Unknown() =>
        new("RunningUnknown", false, false);
}
