// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1);

    public ElementId(long value) { Value = value; }

    public long Value { get; }

    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

public class Element
{
    private readonly List<Parameter> _parameters = new();

    public Document Document { get; internal set; }
    public ElementId Id { get; internal set; }
    public string UniqueId { get; internal set; }
    public Category Category { get; internal set; }
    public virtual string Name { get; set; } = "";
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Host part: gives the element a parameter.</summary>
    public Parameter AddParameter(Parameter parameter)
    {
        parameter.Element = this;
        _parameters.Add(parameter);
        return parameter;
    }

    internal void RemoveParameter(Parameter parameter) => _parameters.Remove(parameter);

    public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

    public Parameter get_Parameter(BuiltInParameter parameterId) => _parameters.FirstOrDefault(p => p.BuiltIn == parameterId);
}

public class ElementType : Element { }

public class Family : Element { }

public class FamilySymbol : ElementType
{
    public string FamilyName { get; set; } = "";
}

public class FamilyInstance : Element
{
    public FamilySymbol Symbol { get; set; }
}

public class Level : Element
{
    public double Elevation { get; set; }
}

public class View : Element
{
    public bool IsTemplate { get; set; }
}

public class View3D : View { }

public class BasePoint : Element
{
    public bool IsShared { get; set; }
}

public class ProjectInfo : Element
{
    public string Number { get; set; } = "";
    public string Address { get; set; } = "";
}

/// <summary>Rooms, spaces and areas.</summary>
public class SpatialElement : Element { }

public class ElementSet { }

public enum BuiltInCategory
{
    INVALID = -1,
    OST_ProjectInformation = -2000100, OST_Walls, OST_Floors, OST_Doors, OST_Windows, OST_Stairs, OST_Ramps,
    OST_Columns, OST_StructuralFraming, OST_MechanicalEquipment, OST_GenericModel, OST_Rooms, OST_Areas,
    OST_Levels, OST_Views, OST_ProjectBasePoint, OST_SharedBasePoint,
}

public class Category
{
    internal Category(BuiltInCategory builtIn)
    {
        Id = new ElementId((long)builtIn);
        // Name here is the enum name without its OST_ prefix (for example StructuralFraming),
        // while Revit gives the category's display name.
        Name = builtIn.ToString().Substring("OST_".Length);
    }

    public ElementId Id { get; }
    public string Name { get; }

    public static Category GetCategory(Document document, BuiltInCategory categoryId) =>
        document.Settings.Categories.FirstOrDefault(c => c.Id.Value == (long)categoryId);
}

public class Settings
{
    internal Settings(Document document)
    {
        Categories = new Categories(Enum.GetValues<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID).Select(c => new Category(c)));
    }

    public Categories Categories { get; }
}

public class Categories : IEnumerable<Category>
{
    private readonly List<Category> _items;

    internal Categories(IEnumerable<Category> items) { _items = items.ToList(); }

    public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Collects a document's elements, narrowed by class and by element or type.</summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _items;

    /// <summary>
    /// This stub enumerates every element of the document when no filter is applied, unlike Revit,
    /// which throws when a collector without a filter is iterated.
    /// </summary>
    public FilteredElementCollector(Document document) { _items = document.Elements; }

    public FilteredElementCollector OfClass(Type type)
    {
        _items = _items.Where(type.IsInstanceOfType);
        return this;
    }

    public FilteredElementCollector WhereElementIsNotElementType()
    {
        _items = _items.Where(e => e is not ElementType);
        return this;
    }

    public IEnumerator<Element> GetEnumerator() => _items.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
