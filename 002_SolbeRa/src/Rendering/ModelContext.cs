/*
 * Defines the JSON shapes that describe a host document's context and a deeper per-document
 * "passport", plus a fixed table that maps categories to English, Russian and built-in names.
 * ModelContext fills its runtime fields when it is constructed, reading them from
 * HostRuntimeFacts, Compat.RevitCompat and Diagnostics.HostProcessIdentity. HostRuntimeFacts
 * queries Environment.Version and RuntimeInformation and turns any exception into an empty string.
 * DetailedPassport pairs its content sections with bookkeeping that records which sections were
 * collected, how long each took and which ones failed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolbeRa.Rendering;

/// <summary>
/// System.Text.Json writes every property under its JsonPropertyName key. With default serializer
/// options, nullable properties left unset come out as JSON null, while non-null strings default to
/// empty or fixed values.
/// </summary>
public sealed class ModelContext
{
    [JsonPropertyName("has_document")] public bool HasDocument { get; set; }
    [JsonPropertyName("is_family_document")] public bool IsFamilyDocument { get; set; }
    [JsonPropertyName("document_name")] public string? DocumentName { get; set; }
    [JsonPropertyName("document_path")] public string? DocumentPath { get; set; }
    [JsonPropertyName("categories")] public List<CategoryEntry>? Categories { get; set; }
    [JsonPropertyName("levels")] public List<LevelEntry>? Levels { get; set; }
    [JsonPropertyName("current_view")] public ViewEntry? CurrentView { get; set; }
    [JsonPropertyName("selection")] public SelectionEntry? Selection { get; set; }
    [JsonPropertyName("execution_context")] public ExecutionContextPrecondition? ExecutionContext { get; set; }
    [JsonPropertyName("units")] public string? Units { get; set; }
    [JsonPropertyName("warnings_count")] public int WarningsCount { get; set; }
    [JsonPropertyName("context_revision")] public long ContextRevision { get; set; }
    [JsonPropertyName("revit_version")] public string RevitVersion { get; set; } = string.Empty;
    /// <summary>
    /// Property initializers run once per new instance. The HostRuntimeFacts members are computed
    /// getters with no caching, so each ModelContext queries the runtime again.
    /// </summary>
    [JsonPropertyName("revit_build")] public string? RevitBuild { get; set; } = Compat.RevitCompat.RuntimeBuild;
    [JsonPropertyName("runtime_version")] public string RuntimeVersion { get; set; } = HostRuntimeFacts.Version;
    [JsonPropertyName("runtime_kind")] public string RuntimeKind { get; set; } = HostRuntimeFacts.Kind;
    /// <summary>
    /// RuntimeFamily defaults to the same Kind value as RuntimeKind, so the two fields match unless
    /// a caller sets one of them.
    /// </summary>
    [JsonPropertyName("runtime_family")] public string RuntimeFamily { get; set; } = HostRuntimeFacts.Kind;
    [JsonPropertyName("runtime_framework")] public string RuntimeFramework { get; set; } = HostRuntimeFacts.Framework;
    [JsonPropertyName("bridge_version")] public string BridgeVersion { get; set; } = string.Empty;
    [JsonPropertyName("host_process_id")] public string HostProcessId { get; set; } = Diagnostics.HostProcessIdentity.Current;
    /// <summary>
    /// These three schema tags are constant defaults that are serialized as written unless a caller
    /// assigns new values.
    /// </summary>
    [JsonPropertyName("execution_source_schema")] public string ExecutionSourceSchema { get; set; } = "telveren-project-source/1";
    [JsonPropertyName("execution_reference_profile_schema")] public string ExecutionReferenceProfileSchema { get; set; } = "telveren-execution-reference-profile/1";
    [JsonPropertyName("file_upload_schema")] public string FileUploadSchema { get; set; } = "telveren-file-upload/1";
    [JsonPropertyName("document_session_id")] public string DocumentSessionId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "unknown" rather than null, so consumers always receive a string.
    /// </summary>
    [JsonPropertyName("inventory_state")] public string InventoryState { get; set; } = "unknown";
}

/// <summary>
/// Each getter wraps its runtime query in a catch-all and returns an empty string on failure, so
/// the ModelContext initializers that use these getters cannot throw here.
/// </summary>
internal static class HostRuntimeFacts
{
    internal static string Version
    {
        get
        {
            // For example, a runtime reporting version 8.0.1 yields the string "8.0.1".
            try { return Environment.Version.ToString(); }
            catch { return string.Empty; }
        }
    }

    internal static string Kind
    {
        get
        {
            try
            {
                // Only the major component decides the result. Major 4 maps to "net48", and 10 and
                // 8 map to "net10" and "net8". Any other positive major falls through to the
                // generic form, so 6 becomes "net6". A major of 0 or less gives an empty string.
                // Only the 4 branch differs from what the generic rule would produce.
                var major = Environment.Version.Major;
                if (major == 4) return "net48";
                if (major == 10) return "net10";
                if (major == 8) return "net8";
                return major > 0 ? "net" + major : string.Empty;
            }
            catch { return string.Empty; }
        }
    }

    internal static string Framework
    {
        get
        {
            // The null-coalescing fallback keeps the value non-null, matching the non-nullable
            // RuntimeFramework property.
            try { return System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}

/// <summary>Deep enrichment (detailed-passport/2).</summary>
public sealed class DetailedPassport
{
    /// <summary>
    /// Defaults to the passport's own schema tag, so a freshly constructed instance already
    /// identifies its format.
    /// </summary>
    [JsonPropertyName("schema_version")] public string SchemaVersion { get; set; } = "detailed-passport/2";
    [JsonPropertyName("context_revision")] public long ContextRevision { get; set; }
    [JsonPropertyName("document_name")] public string DocumentName { get; set; } = string.Empty;
    [JsonPropertyName("document_path")] public string DocumentPath { get; set; } = string.Empty;
    [JsonPropertyName("document_key")] public string DocumentKey { get; set; } = string.Empty;
    [JsonPropertyName("document_instance_key")] public string DocumentInstanceKey { get; set; } = string.Empty;
    [JsonPropertyName("revit_version")] public string RevitVersion { get; set; } = string.Empty;

    [JsonPropertyName("is_family_document")] public bool IsFamilyDocument { get; set; }

    /// <summary>
    /// Keyed by string, with each key holding a list of FamilyTypeGroup entries. It stays null
    /// until a collector assigns it.
    /// </summary>
    [JsonPropertyName("family_type_hierarchy")] public Dictionary<string, List<FamilyTypeGroup>>? FamilyTypeHierarchy { get; set; }
    [JsonPropertyName("shared_parameters")] public List<ParameterInfo>? SharedParameters { get; set; }

    [JsonPropertyName("project_parameters")] public List<ProjectParameterInfo>? ProjectParameters { get; set; }
    /// <summary>
    /// The values are typed as object, so the serializer writes each sample using its runtime type.
    /// </summary>
    [JsonPropertyName("value_samples")] public Dictionary<string, object>? ValueSamples { get; set; }
    [JsonPropertyName("global_parameters")] public List<GlobalParamInfo>? GlobalParameters { get; set; }
    [JsonPropertyName("rooms")] public RoomsSummary? Rooms { get; set; }
    [JsonPropertyName("grids")] public GridInfo? Grids { get; set; }
    [JsonPropertyName("phases")] public List<PhaseInfo>? Phases { get; set; }
    [JsonPropertyName("active_phase")] public string? ActivePhase { get; set; }
    [JsonPropertyName("view_stats")] public Dictionary<string, int>? ViewStats { get; set; }
    [JsonPropertyName("sheets")] public List<SheetInfo>? Sheets { get; set; }
    [JsonPropertyName("schedules")] public List<ScheduleInfo>? Schedules { get; set; }
    [JsonPropertyName("linked_models")] public List<LinkedModelInfo>? LinkedModels { get; set; }
    [JsonPropertyName("worksets")] public List<WorksetInfo>? Worksets { get; set; }
    [JsonPropertyName("groups")] public List<GroupInfo>? Groups { get; set; }
    [JsonPropertyName("naming_conventions")] public Dictionary<string, List<string>>? NamingConventions { get; set; }
    [JsonPropertyName("bounding_box")] public BoundingBoxInfo? BoundingBox { get; set; }
    /// <summary>
    /// The fields from here down describe the collection run itself rather than model content:
    /// elapsed time against a budget, whether the run finished, where it stopped, and a status that
    /// starts as "not_started".
    /// </summary>
    [JsonPropertyName("collection_time_ms")] public long CollectionTimeMs { get; set; }
    [JsonPropertyName("budget_ms")] public long BudgetMs { get; set; }
    [JsonPropertyName("complete")] public bool Complete { get; set; }
    [JsonPropertyName("truncated_at")] public string? TruncatedAt { get; set; }
    [JsonPropertyName("collection_status")] public string CollectionStatus { get; set; } = "not_started";
    /// <summary>
    /// These lists and dictionaries are created up front, so an unstarted passport serializes them
    /// as empty arrays or objects instead of null, and callers can add to them without a null
    /// check.
    /// </summary>
    [JsonPropertyName("completed_sections")] public List<string> CompletedSections { get; set; } = new();
    [JsonPropertyName("pending_sections")] public List<string> PendingSections { get; set; } = new();
    [JsonPropertyName("section_timings_ms")] public Dictionary<string, long> SectionTimingsMs { get; set; } = new();
    /// <summary>
    /// Maps a section name to an error message, kept separately from SectionTimingsMs so a failed
    /// section can still report its timing.
    /// </summary>
    [JsonPropertyName("section_errors")] public Dictionary<string, string> SectionErrors { get; set; } = new();
}

/// <summary>
/// Adds no members, so it serializes exactly like its ParameterInfo base. It exists as a separate
/// type, and being sealed it cannot be extended further.
/// </summary>
public sealed class ProjectParameterInfo : ParameterInfo
{
    
}
public sealed class GridInfo
{
    /// <summary>
    /// Grid names are kept in two separate lists, one under x_names and one under y_names. Both
    /// start empty rather than null.
    /// </summary>
    [JsonPropertyName("x_names")] public List<string> XNames { get; set; } = new();
    [JsonPropertyName("y_names")] public List<string> YNames { get; set; } = new();
}

public sealed class BoundingBoxInfo
{
    /// <summary>
    /// The three dimensions are stored exactly as assigned, and no unit conversion happens in this
    /// class.
    /// </summary>
    [JsonPropertyName("length_m")] public double LengthM { get; set; }
    [JsonPropertyName("width_m")] public double WidthM { get; set; }
    [JsonPropertyName("height_m")] public double HeightM { get; set; }
}

/// <summary>Built-in category → human-readable name mappings.</summary>
public static class CategoryMappings
{
    /// <summary>
    /// Immutable: all three values are set only in the constructor and exposed through get-only
    /// properties.
    /// </summary>
    public sealed class CategoryMapping
    {
        public string Name { get; }
        public string NameRu { get; }
        public string BuiltinName { get; }
        public CategoryMapping(string name, string nameRu, string builtinName)
        { Name = name; NameRu = nameRu; BuiltinName = builtinName; }
    }

    /// <summary>
    /// Holds 30 entries, backed by an array and exposed read-only, with order preserved as listed.
    /// BuiltinName is a plain string such as "OST_Walls", so a lookup against built-in categories
    /// has to match by name. Display names do not always echo the built-in name: "Railings" maps to
    /// "OST_StairsRailing".
    /// </summary>
    public static readonly IReadOnlyList<CategoryMapping> All = new CategoryMapping[]
    {
        new("Walls", "Стены", "OST_Walls"),
        new("Doors", "Двери", "OST_Doors"),
        new("Windows", "Окна", "OST_Windows"),
        new("Floors", "Перекрытия", "OST_Floors"),
        new("Ceilings", "Потолки", "OST_Ceilings"),
        new("Roofs", "Крыши", "OST_Roofs"),
        new("Stairs", "Лестницы", "OST_Stairs"),
        new("Railings", "Ограждения", "OST_StairsRailing"),
        new("Ramps", "Пандусы", "OST_Ramps"),
        new("Rooms", "Помещения", "OST_Rooms"),
        new("Curtain Panels", "Панели витража", "OST_CurtainWallPanels"),
        new("Curtain Wall Mullions", "Импосты витража", "OST_CurtainWallMullions"),
        new("Columns", "Колонны", "OST_Columns"),
        new("Structural Columns", "Несущие колонны", "OST_StructuralColumns"),
        new("Structural Framing", "Каркас несущий", "OST_StructuralFraming"),
        new("Structural Foundations", "Фундаменты", "OST_StructuralFoundation"),
        new("Ducts", "Воздуховоды", "OST_DuctCurves"),
        new("Duct Fittings", "Фитинги воздуховодов", "OST_DuctFitting"),
        new("Mechanical Equipment", "Мех. оборудование", "OST_MechanicalEquipment"),
        new("Pipes", "Трубы", "OST_PipeCurves"),
        new("Pipe Fittings", "Фитинги труб", "OST_PipeFitting"),
        new("Plumbing Fixtures", "Сантехника", "OST_PlumbingFixtures"),
        new("Cable Trays", "Кабельные лотки", "OST_CableTray"),
        new("Conduits", "Короба", "OST_Conduit"),
        new("Electrical Equipment", "Электрооборудование", "OST_ElectricalEquipment"),
        new("Electrical Fixtures", "Электроприборы", "OST_ElectricalFixtures"),
        new("Lighting Fixtures", "Осветительные приборы", "OST_LightingFixtures"),
        new("Furniture", "Мебель", "OST_Furniture"),
        new("Generic Models", "Обобщённые модели", "OST_GenericModel"),
        new("Parking", "Парковка", "OST_Parking"),
    };
}
