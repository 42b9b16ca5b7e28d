using Autodesk.Revit.DB;
using SolbeRa.Compat;
using SolbeRa.IFC.Common;

namespace SolbeRa.IFC.Extraction;

/// <summary>
/// Reads live Revit model data into plain C# DTOs (ModelSnapshot / ElementSnapshot / ChangeSet).
/// All calls MUST be made on the Revit main thread.
///
/// Parameters are read by name via LookupParameter.
/// </summary>
public sealed class IFCDataExtractor
{
    // ── Standard parameter names (Russian) we care about ──────────────────────
    private static readonly string[] RusParamNames =
    [
        "МССК Код", "МССК Наименование",
        "Доп. Ед. Изм.", "Доп. Кол-во",
        "Числитель ЕИ", "Знаменатель ЕИ", "Значение Знаменателя ЕИ",
        "Код ОКЕИ", "Наименование ЕИ по ОКЕИ", "Поточность", "ИНН производителя",
        "Функция системы", "Тип системы", "Группа оборудования", "Раздел проекта",
        "Исключить элемент", "Технология производства",
        "Мастерская", "Участок", "Площадка", "Номер по ПОТОКу",
        "ГИП", "Главный инженер проекта", "Главный специалист",
        "ООСП", "Отдел", "КС", "Контрольный Сервис",
        "Обозначение Документа",
        "Аннотацию Выводит", "Аннотацию Проверил", "Аннотацию Утвердил",
    ];

    // ── BuiltIn parameters we capture per element ─────────────────────────────
    private static readonly BuiltInParameter[] BuiltInsToCapture =
    [
        BuiltInParameter.IFC_EXPORT_ELEMENT_AS,
        BuiltInParameter.IFC_EXPORT_ELEMENT_AS_USER,
        BuiltInParameter.IFC_PRESENTATION_LAYER,
        BuiltInParameter.ALL_MODEL_MARK,
        BuiltInParameter.ALL_MODEL_TYPE_MARK,
        BuiltInParameter.ALL_MODEL_MANUFACTURER,
        BuiltInParameter.DOOR_WALL_CLOSURE_TYPE_PARAM,
        BuiltInParameter.FABRICATION_PART_ANGLE_PARAM,
    ];

    // ── Instance fields tracking the most recent ExtractFull pass ─────────────

    private int    _extractFailureCount;
    /// <summary>
    /// Both failure fields describe only the latest pass; ExtractFull resets them and
    /// SnapshotElement and ExtractProjectParameters fill them.
    /// </summary>
    private string? _firstFailureSample;

    // ── Internal accessors ────────────────────────────────────────────────────

    /// <summary>
    /// Number of elements that were silently skipped in the most recent
    /// <see cref="ExtractFull"/> call because their snapshot attempt threw.
    /// </summary>
    internal int ExtractFailureCount => _extractFailureCount;

    /// <summary>
    /// "Type: Message" of the first exception encountered in the most recent
    /// <see cref="ExtractFull"/> call, or null if none.
    /// </summary>
    internal string? FirstFailureSample => _firstFailureSample;

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Performs a full scan of the document and returns a complete snapshot.
    /// </summary>
    public ModelSnapshot ExtractFull(Document doc)
    {
        if (doc is null) throw new ArgumentNullException(nameof(doc));

        // Reset per-pass failure tracking. Doing this at the start (not after the
        // collector loop) means every BuildExtractionWarnings() reflects exactly
        // the same pass that populated Elements — never a phantom summary that
        // describes a prior, unrelated extraction.
        _extractFailureCount = 0;
        _firstFailureSample  = null;

        var snapshot = new ModelSnapshot
        {
            DocumentTitle = doc.Title ?? string.Empty,
            DocumentPath  = doc.IsDetached ? "[detached]" : (doc.PathName ?? string.Empty),
            IsWorkshared  = doc.IsWorkshared,
            CapturedAt    = DateTime.UtcNow,
        };

        // Project Information parameters
        snapshot.ProjectParameters = ExtractProjectParameters(doc);

        // Walk all model elements (non-type)
        var collector = new FilteredElementCollector(doc)
            .WhereElementIsNotElementType();

        // Elements without a category, such as some internal objects, are skipped and do not count
        // as failures.
        foreach (Element el in collector)
        {
            if (el is null || el.Category is null) continue;

            // A null result means the snapshot threw and the failure was already recorded.
            var snap = SnapshotElement(doc, el);
            if (snap is not null) snapshot.Elements.Add(snap);
        }

        // Summarise per-element failures of this pass (null when the pass was clean).
        snapshot.ExtractionWarnings = BuildExtractionWarnings();

        return snapshot;
    }

    /// <summary>
    /// Builds the human-readable warning string the bridge serializes into
    /// ModelSnapshot.ExtractionWarnings. Returns null when the most recent
    /// pass had no per-element failures.
    ///
    /// MUST be called immediately after <see cref="ExtractFull"/> on the same
    /// thread — the results reflect the just-finished pass and become stale
    /// after the next.
    /// </summary>
    internal string? BuildExtractionWarnings()
    {
        // A count of zero returns null, so a clean pass sets ExtractionWarnings to null rather
        // than an empty string.
        if (_extractFailureCount <= 0) return null;

        var sample = _firstFailureSample ?? "<no exception detail>";
        return $"Skipped {_extractFailureCount} elements due to extraction error: " +
               $"First sample: {sample}";
    }

    /// <summary>
    /// Increments the per-pass failure counter and remembers the first
    /// "Type: Message" sample as a forensic breadcrumb.
    ///
    /// Subsequent failures within the same pass do NOT overwrite the sample.
    /// </summary>
    internal void RecordExtractFailure(Exception ex)
    {
        _extractFailureCount++;
        if (_firstFailureSample is null && ex is not null)
        {
            _firstFailureSample = $"{ex.GetType().Name}: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns lightweight snapshots for a specific set of element IDs.
    /// Called from DocumentChangeBuffer for changed elements.
    /// </summary>
    public List<ElementSnapshot> SnapshotElements(Document doc, ICollection<ElementId> ids)
    {
        var result = new List<ElementSnapshot>();
        if (ids is null || ids.Count == 0) return result;

        foreach (var id in ids)
        {
            // An id reported as changed can already be gone when it is read, so missing elements
            // are skipped without counting a failure.
            var el = doc.GetElement(id);
            if (el is null) continue; // element may have been deleted in same transaction

            var snap = SnapshotElement(doc, el);
            if (snap is not null) result.Add(snap);
        }
        return result;
    }

    /// <summary>
    /// Turns the added/modified/deleted ID sets of a document change into a clean ChangeSet.
    /// </summary>
    public ChangeSet ExtractChanges(
        Document doc,
        ICollection<ElementId> addedIds,
        ICollection<ElementId> modifiedIds,
        ICollection<ElementId> deletedIds)
    {
        var cs = new ChangeSet { CapturedAt = DateTime.UtcNow };

        cs.Added    = SnapshotElements(doc, addedIds);
        cs.Modified = SnapshotElements(doc, modifiedIds);

        // Deleted elements no longer exist — store only stable IDs
        foreach (var id in deletedIds)
            cs.DeletedIds.Add(id.GetElementIdValue());

        return cs;
    }

    // ── Per-element snapshot ──────────────────────────────────────────────────

    private ElementSnapshot? SnapshotElement(Document doc, Element el)
    {
        try
        {
            // Any exception from this point on drops the whole element; CaptureBuiltIns catches
            // its own errors per parameter.
            var snap = new ElementSnapshot
            {
                ElementId       = el.Id.GetElementIdValue(),
                UniqueId        = el.UniqueId ?? string.Empty,
                CategoryName    = el.Category?.Name ?? string.Empty,
                IsTypeElement   = el is ElementType,
            };

            // Family + Type names
            if (el is FamilyInstance fi)
            {
                // For family instances the type comes from the symbol; for other elements Name is
                // used as the type name and TypeId is left unset.
                snap.FamilyName = fi.Symbol?.FamilyName ?? string.Empty;
                snap.TypeName   = fi.Symbol?.Name        ?? string.Empty;
                if (fi.Symbol is not null)
                    snap.TypeId = fi.Symbol.Id.GetElementIdValue();
            }
            else
            {
                snap.TypeName = el.Name ?? string.Empty;
            }

            // Level
            if (el.LevelId is not null && el.LevelId != ElementId.InvalidElementId)
            {
                var level = doc.GetElement(el.LevelId) as Level;
                if (level is not null)
                {
                    snap.LevelName       = level.Name ?? string.Empty;
                    snap.LevelElevationFt = level.Elevation;
                }
            }

            // IFC class — IFC_EXPORT_ELEMENT_AS
            var ifcAs = el.get_Parameter(
                BuiltInParameter.IFC_EXPORT_ELEMENT_AS);
            // Only a present value is copied, so an unset export class leaves IfcClass at its
            // default.
            if (ifcAs?.HasValue == true)
                snap.IfcClass = ifcAs.AsString() ?? string.Empty;

            // Russian custom parameters — by name
            snap.RusParameters = CaptureRusParameters(el);

            // BuiltIn parameters
            snap.BuiltInParameters = CaptureBuiltIns(el);

            return snap;
        }
        catch (Exception ex)
        {
            // Count the failure and keep the first one as a sample
            // so ExtractionWarnings carries more than a bare count.
            RecordExtractFailure(ex);
            return null;
        }
    }

    // ── RusParameter extraction ───────────────────────────────────────────────

    /// <summary>
    /// Reads known Russian parameters using LookupParameter.
    /// </summary>
    private Dictionary<string, string?> CaptureRusParameters(Element el)
    {
        var result = new Dictionary<string, string?>();

        foreach (var paramName in RusParamNames)
        {
            var param = el.LookupParameter(paramName);
            if (param is null || !param.HasValue) continue;

            // Numbers are turned into strings with the current culture, so the decimal separator
            // depends on the machine, for example 1.5 or 1,5.
            result[paramName] = param.StorageType switch
            {
                StorageType.String     => param.AsString(),
                StorageType.Double     => param.AsDouble().ToString("G"),
                StorageType.Integer    => param.AsInteger().ToString(),
                StorageType.ElementId  => param.AsElementId().GetElementIdValue().ToString(),
                _                      => null,
            };
        }
        return result;
    }

    // ── BuiltIn parameter extraction ──────────────────────────────────────────

    private Dictionary<string, string?> CaptureBuiltIns(Element el)
    {
        var result = new Dictionary<string, string?>();

        foreach (var bip in BuiltInsToCapture)
        {
            try
            {
                var param = el.get_Parameter(bip);
                if (param is null || !param.HasValue) continue;

                // The raw string is preferred; numeric and id parameters return null from AsString
                // and fall back to the formatted display value.
                result[bip.ToString()] = param.AsString()
                                         ?? param.AsValueString();
            }
            catch { /* parameter may not be applicable to this element type */ }
        }
        return result;
    }

    // ── Project Information parameters ───────────────────────────────────────

    private Dictionary<string, string?> ExtractProjectParameters(Document doc)
    {
        var result = new Dictionary<string, string?>();

        ProjectInfo projInfo;
        try
        {
            projInfo = doc.ProjectInformation;
        }
        catch (Exception ex)
        {
            // Failing to read project information counts as one element failure and yields an
            // empty dictionary.
            RecordExtractFailure(ex);
            return result;
        }

        if (projInfo is null) return result;

        foreach (var name in RusParamNames)
        {
            try
            {
                var param = projInfo.LookupParameter(name);
                if (param is null || !param.HasValue) continue;
                // Unlike element parameters, non-string values here use the unit-formatted display
                // string, not the raw number.
                result[name] = param.StorageType == StorageType.String
                    ? param.AsString()
                    : param.AsValueString();
            }
            catch (Exception ex) { RecordExtractFailure(ex); }
        }

        // Common project info built-ins
        try { result["ProjectName"]    = projInfo.Name;        } catch (Exception ex) { RecordExtractFailure(ex); }
        try { result["ProjectNumber"]  = projInfo.Number;      } catch (Exception ex) { RecordExtractFailure(ex); }
        try { result["Address"]        = projInfo.Address;     } catch (Exception ex) { RecordExtractFailure(ex); }

        return result;
    }
}
