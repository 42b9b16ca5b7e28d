// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using System.Globalization;

namespace Autodesk.Revit.DB;

public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

/// <summary>The built-in parameters this repository reads.</summary>
public enum BuiltInParameter
{
    INVALID = -1,
    IFC_EXPORT_ELEMENT_AS = -1019014,
    IFC_EXPORT_ELEMENT_AS_USER = -1019100, IFC_PRESENTATION_LAYER, ALL_MODEL_MARK, ALL_MODEL_TYPE_MARK,
    ALL_MODEL_MANUFACTURER, DOOR_WALL_CLOSURE_TYPE_PARAM, FABRICATION_PART_ANGLE_PARAM,
}

public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) { TypeId = typeId; }

    public string TypeId { get; }

    public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
}

public static class SpecTypeId
{
    /// <summary>
    /// Revit's spec ids are longer, versioned strings; these short ids are the stub's own, and they
    /// end up in any shared-parameter file the stub writes.
    /// </summary>
    public static ForgeTypeId Number { get; } = new("spec:number");

    public static class Int
    {
        public static ForgeTypeId Integer { get; } = new("spec:integer");
    }

    public static class Boolean
    {
        public static ForgeTypeId YesNo { get; } = new("spec:yesno");
    }

    public static class String
    {
        public static ForgeTypeId Text { get; } = new("spec:text");
    }

    internal static StorageType StorageOf(ForgeTypeId spec) =>
        spec == Number ? StorageType.Double
        : spec == Int.Integer || spec == Boolean.YesNo ? StorageType.Integer
        : StorageType.String;
}

public static class GroupTypeId
{
    public static ForgeTypeId Data { get; } = new("group:data");
}

public abstract class Definition
{
    protected Definition(string name) { Name = name; }

    public string Name { get; }
}

/// <summary>A parameter's definition inside a document.</summary>
public class InternalDefinition : Definition
{
    public InternalDefinition(string name) : base(name) { }
}

/// <summary>A parameter value on one element. Set changes it inside the document's open transaction.</summary>
public class Parameter
{
    private object _value;

    /// <summary>
    /// Revit's Parameter has no public constructor, since parameters come from elements; this stub
    /// lets callers build one directly with a starting value.
    /// </summary>
    public Parameter(string name, StorageType storageType, object value = null, bool isReadOnly = false)
        : this(new InternalDefinition(name), storageType, value, isReadOnly) { }

    public Parameter(BuiltInParameter builtIn, StorageType storageType, object value = null, bool isReadOnly = false)
        : this(new InternalDefinition(builtIn.ToString()), storageType, value, isReadOnly)
    {
        BuiltIn = builtIn;
    }

    internal Parameter(Definition definition, StorageType storageType, object value, bool isReadOnly)
    {
        Definition = definition;
        StorageType = storageType;
        _value = value;
        IsReadOnly = isReadOnly;
    }

    internal BuiltInParameter BuiltIn { get; } = BuiltInParameter.INVALID;
    public Element Element { get; internal set; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly { get; }
    public bool HasValue => _value != null;

    public string AsString() => StorageType == StorageType.String ? (string)_value : null;
    public double AsDouble() => _value is double d ? d : 0;
    public int AsInteger() => _value is int i ? i : 0;
    public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

    /// <summary>The value as shown to a user: numbers invariant, an id as its element's name.</summary>
    public string AsValueString() => _value switch
    {
        null => null,
        ElementId id => Element?.Document?.GetElement(id)?.Name ?? id.Value.ToString(CultureInfo.InvariantCulture),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => _value.ToString(),
    };

    public bool Set(string value) => Store(StorageType.String, value);
    public bool Set(double value) => Store(StorageType.Double, value);
    public bool Set(int value) => Store(StorageType.Integer, value);
    public bool Set(ElementId value) => Store(StorageType.ElementId, value);

    private bool Store(StorageType type, object value)
    {
        if (type != StorageType) return false;
        if (IsReadOnly) throw new InvalidOperationException("The parameter " + Definition.Name + " is read-only.");
        object old = _value;
        Element?.Document?.Changing(() => _value = old, Element.Id);
        _value = value;
        return true;
    }
}
