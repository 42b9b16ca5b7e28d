/*
 * Plain data classes hold the result of a code run: success, error, returned value, change and
 * evidence records, the context afterwards, and each rolled-back transaction with its failure
 * messages, plus a native element reference record.
 */
namespace SolbeRa.Rendering;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolbeRa.Diagnostics;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class ExecutionOutput
{
    public bool Success { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null until assigned, unlike Failures.
    /// </summary>
    public List<RolledBackTransaction> RolledBackTransactions { get; set; }
    public string Error { get; set; }
    public object? Output { get; set; }
    public ChangeManifest? Changes { get; set; }
    public ExecutionEvidence? Evidence { get; set; }
    public ExecutionContextPrecondition? ContextAfter { get; set; }
    public string ChangeTracking { get; set; } = "unavailable";
    public string OutputType { get; set; } = "object";
    /// <summary>
    /// System.Text.Json leaves this key out of serialized output.
    /// </summary>
    [JsonIgnore]
    public string ExecutionDocumentInstanceKey { get; set; } = string.Empty;
}

public sealed class RolledBackTransaction
{
    public string Transaction { get; set; } = "";
    public List<string> Failures { get; set; } = new();
}

public sealed class NativeElementReference
{
    public long ElementId { get; set; }
    public string? UniqueId { get; set; }
    public long? CategoryId { get; set; }
    public string ChangeKind { get; set; } = "";
}
