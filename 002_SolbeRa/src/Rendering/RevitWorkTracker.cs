/*
 * Shared vocabulary for tracking Revit work: lifecycle states, how an invocation ended as text,
 * and per-operation time limits in milliseconds.
 */
namespace SolbeRa.Rendering;

internal enum RevitWorkState
{
    Queued = 0,
    Started = 1,
    CancelledBeforeStart = 2,
    Completed = 3,
    RejectedBeforeStart = 4,
}

internal static class ExecutionInvocations
{
    internal const string NotStarted = "not_started";
    internal const string Returned = "returned";
    internal const string Threw = "threw";
}

/// <summary>
/// Public, unlike the internal state enum above, and numbered differently: Completed is 2 here but
/// 3 there, so a cast between the two enums changes meaning.
/// </summary>
public enum RevitExecutionStage
{
    Queued = 0,
    Started = 1,
    Completed = 2,
    CancelledBeforeStart = 3,
}

/// <summary>
/// Values are milliseconds, so 17000 means 17 seconds and 85000 means 85 seconds.
/// </summary>
internal static class RevitDeadlines
{
    internal const int ContextMs = 17000;
    internal const int SelectMs = 13000;
    internal const int HighlightMs = 13000;
    internal const int DiscoverMs = 7000;
    internal const int InventoryMs = 20000;
    internal const int PassportMs = 17000;
    internal const int ContextRefreshMs = 8000;
    internal const int ExportViewMs = 85000;
    internal const int ImportCadMs = 85000;
    internal const int DialogsMs = 15000;
}
