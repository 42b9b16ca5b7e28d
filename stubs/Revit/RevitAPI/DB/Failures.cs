// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.DB;

public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 1, WaitForUserInput = 2, ProceedWithRollBack = 3 }

/// <summary>A failure posted in a transaction; it is processed when the transaction ends.</summary>
public class FailureMessage
{
    /// <summary>
    /// Revit builds a FailureMessage from a FailureDefinitionId whose registered definition
    /// supplies the severity and text; this stub takes both directly.
    /// </summary>
    public FailureMessage(FailureSeverity severity, string description)
    {
        Severity = severity;
        Description = description;
    }

    internal FailureSeverity Severity { get; }
    internal string Description { get; }
}

public class FailureMessageAccessor
{
    private readonly FailureMessage _message;

    internal FailureMessageAccessor(FailureMessage message) { _message = message; }

    public string GetDescriptionText() => _message.Description;
    public FailureSeverity GetSeverity() => _message.Severity;
}

public class FailureHandlingOptions
{
    internal bool ForcedModalHandling { get; private set; } = true;
    internal bool ClearAfterRollback { get; private set; }

    public FailureHandlingOptions SetForcedModalHandling(bool value)
    {
        ForcedModalHandling = value;
        return this;
    }

    public FailureHandlingOptions SetClearAfterRollback(bool value)
    {
        ClearAfterRollback = value;
        return this;
    }
}

/// <summary>The failures of one ending transaction, as a failure handler sees them.</summary>
public class FailuresAccessor
{
    private readonly string _transactionName;
    private FailureHandlingOptions _options = new();

    internal FailuresAccessor(string transactionName, IEnumerable<FailureMessage> failures)
    {
        _transactionName = transactionName;
        Messages = failures.Select(f => new FailureMessageAccessor(f)).ToList();
    }

    internal List<FailureMessageAccessor> Messages { get; }

    public string GetTransactionName() => _transactionName;
    public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
    public FailureHandlingOptions GetFailureHandlingOptions() => _options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

    public void DeleteWarning(FailureMessageAccessor message)
    {
        if (message.GetSeverity() != FailureSeverity.Warning) throw new ArgumentException("Only a warning can be deleted.");
        Messages.Remove(message);
    }
}
