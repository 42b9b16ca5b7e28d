/*
 * Applies one fix command to a Revit document inside its own named transaction, or checks
 * beforehand whether the command could apply. Apply starts the transaction and dispatches by
 * command subtype through ExecuteCommand to one of three injected helpers. It commits only when
 * the helper returns null; a non-null string is read as an error message and causes a rollback.
 * Exceptions also roll back and become a failed FixResult. PreviewFix only reads the document,
 * with no transaction, and returns a FixPreview marked applicable or blocked with a reason.
 */
using Autodesk.Revit.DB;
using SolbeRa.IFC.Common;

namespace SolbeRa.IFC.Fixers;

/// <summary>
/// Orchestrates a single <see cref="FixCommand"/> inside a Revit transaction.
///
/// Design contract:
/// - Each fix runs in its own named Transaction ("КУКАЙ: &lt;command description&gt;").
/// - If the inner operation succeeds, the transaction is committed.
/// - If it fails, the transaction is rolled back and FixResult.Success = false.
/// </summary>
public sealed class StructuredFixer
{
    /// <summary>
    /// Apply treats the string these helpers return as an error message, with null meaning success.
    /// </summary>
    private readonly SharedParameterCreator _sharedParamCreator;
    private readonly PropertyValueSetter    _valueSetter;
    private readonly CoordinatesAdjuster    _coordsAdjuster;

    public StructuredFixer(
        SharedParameterCreator sharedParamCreator,
        PropertyValueSetter    valueSetter,
        CoordinatesAdjuster    coordsAdjuster)
    {
        _sharedParamCreator = sharedParamCreator ?? throw new ArgumentNullException(nameof(sharedParamCreator));
        _valueSetter        = valueSetter        ?? throw new ArgumentNullException(nameof(valueSetter));
        _coordsAdjuster     = coordsAdjuster     ?? throw new ArgumentNullException(nameof(coordsAdjuster));
    }

    /// <summary>
    /// Executes the given fix command inside a Transaction and reports the result.
    /// </summary>
    public FixResult Apply(Document doc, FixCommand command)
    {
        if (doc     is null) throw new ArgumentNullException(nameof(doc));
        if (command is null) throw new ArgumentNullException(nameof(command));

        // For example, a SetParameterCommand with ParamName "Mark" gives the transaction name
        // "КУКАЙ: SetParam Mark".
        var transName = $"КУКАЙ: {DescribeCommand(command)}";

        using var t = new Transaction(doc, transName);
        try
        {
            // Start sits inside the try, so a failure to start is also reported as a failed
            // FixResult.
            t.Start();

            var err = ExecuteCommand(doc, command);
            // Rolling back here discards any partial changes the helper made before it reported
            // its error.
            if (err is not null)
            {
                t.RollBack();
                return new FixResult
                {
                    Success         = false,
                    CommandId       = command.CommandId,
                    ErrorMessage    = err,
                    TransactionName = transName,
                };
            }

            t.Commit();
            return new FixResult
            {
                Success         = true,
                CommandId       = command.CommandId,
                TransactionName = transName,
            };
        }
        catch (Exception ex)
        {
            // Rollback errors are ignored, so the original exception's message is the one
            // reported.
            try { t.RollBack(); } catch { /* best effort */ }
            return new FixResult
            {
                Success         = false,
                CommandId       = command.CommandId,
                ErrorMessage    = ex.Message,
                TransactionName = transName,
            };
        }
    }

    /// <summary>
    /// Non-mutating pre-check that a command can be applied.
    /// </summary>
    public FixPreview PreviewFix(Document doc, FixCommand command)
    {
        if (doc     is null) throw new ArgumentNullException(nameof(doc));
        if (command is null) throw new ArgumentNullException(nameof(command));

        // No transaction is opened, so nothing here may modify the document.
        try
        {
            switch (command)
            {
                case SetParameterCommand sp:
                {
                    // This string overload of GetElement looks the element up by its UniqueId.
                    var elem = doc.GetElement(sp.ElementUniqueId);
                    if (elem is null)
                        return Blocked($"Элемент с UniqueId '{sp.ElementUniqueId}' не найден.");

                    var param = elem.LookupParameter(sp.ParamName);
                    if (param is null)
                        return Blocked($"Параметр '{sp.ParamName}' не найден на элементе.");
                    // Only existence and writability are checked; the value itself is not
                    // validated, so Apply can still return an error later.
                    if (param.IsReadOnly)
                        return Blocked($"Параметр '{sp.ParamName}' доступен только для чтения.");

                    return Applicable($"Установить {sp.ParamName} = \"{sp.Value}\"");
                }

                case CreateSharedParameterCommand cp:
                {
                    // An already existing parameter still counts as applicable; the description
                    // notes that re-running is fine.
                    if (SharedParameterCreator.ParameterExists(doc, cp.Name))
                        return Applicable($"Параметр '{cp.Name}' уже существует — re-run safe.");
                    return Applicable($"Создать общий параметр '{cp.Name}' ({cp.DataType}).");
                }

                // Pset and coordinate commands are reported as applicable without looking at the
                // document.
                case CreatePsetCommand pc:
                {
                    return Applicable($"Создать набор свойств '{pc.PsetName}' для {pc.IfcClass}.");
                }

                case SetCoordinateCommand sc:
                {
                    return Applicable($"Установить координату '{sc.Component}' = {sc.Value}.");
                }

                case AssignMsskCodeCommand mc:
                {
                    // For MSSK assignment, only the element's existence is checked, not the target
                    // parameters.
                    var elem = doc.GetElement(mc.ElementUniqueId);
                    if (elem is null)
                        return Blocked($"Элемент с UniqueId '{mc.ElementUniqueId}' не найден.");
                    return Applicable($"Присвоить МССК '{mc.MsskCode}' ({mc.MsskName}).");
                }

                // An unknown subtype is blocked here; ExecuteCommand returns the same message for
                // it, so Apply rolls back.
                default:
                    return Blocked($"Неизвестный тип команды: {command.Type}.");
            }
        }
        catch (Exception ex)
        {
            // Any exception raised while inspecting the document becomes a blocked preview instead
            // of propagating.
            return Blocked($"Ошибка при предварительном анализе: {ex.Message}");
        }
    }

    // ── Per-command dispatch ───────────────────────────────────────────────────

    private string? ExecuteCommand(Document doc, FixCommand command) => command switch
    {
        SetParameterCommand       sp => _valueSetter.SetValue(doc, sp.ElementUniqueId, sp.ParamName, sp.Value),
        CreateSharedParameterCommand cp => _sharedParamCreator.CreateParameter(doc, cp),
        CreatePsetCommand         _  => null, // Pset creation is plugin-side metadata; no Revit DB change needed here.
        SetCoordinateCommand       sc => _coordsAdjuster.SetCoordinate(doc, sc.Component, sc.Value),
        AssignMsskCodeCommand      mc => _valueSetter.AssignMsskCode(doc, mc.ElementUniqueId, mc.MsskCode, mc.MsskName),
        _                             => $"Неизвестный тип команды: {command.Type}.",
    };

    /// <summary>
    /// Subtypes not listed fall back to the command's Type value, so every command still gets a
    /// transaction name.
    /// </summary>
    private static string DescribeCommand(FixCommand cmd) => cmd switch
    {
        SetParameterCommand       sp => $"SetParam {sp.ParamName}",
        CreateSharedParameterCommand cp => $"CreateParam {cp.Name}",
        CreatePsetCommand         pc => $"CreatePset {pc.PsetName}",
        SetCoordinateCommand      sc => $"SetCoord {sc.Component}",
        AssignMsskCodeCommand     mc => $"AssignMSSK {mc.MsskCode}",
        _                            => cmd.Type.ToString(),
    };

    // ── Preview helpers ───────────────────────────────────────────────────

    private static FixPreview Applicable(string description) => new()
    {
        IsApplicable = true,
        Description  = description,
    };

    /// <summary>
    /// Description repeats the reason behind a fixed prefix, so callers that show only Description
    /// still see why the command was blocked.
    /// </summary>
    private static FixPreview Blocked(string reason) => new()
    {
        IsApplicable  = false,
        BlockerReason = reason,
        Description   = $"Невозможно применить: {reason}",
    };
}
