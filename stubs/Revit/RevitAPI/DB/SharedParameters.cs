// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.DB;

/// <summary>
/// A shared-parameter file. Its lines are "GROUP\t&lt;name&gt;" and
/// "PARAM\t&lt;guid&gt;\t&lt;name&gt;\t&lt;spec&gt;\t&lt;group&gt;\t&lt;description&gt;"; other lines are kept but not read.
/// </summary>
public class DefinitionFile
{
    /// <summary>
    /// Revit's own shared-parameter file starts with header and META lines and numbers each GROUP
    /// line. Its PARAM rows refer to a group by that number and carry columns such as DATATYPE,
    /// VISIBLE and USERMODIFIABLE. This stub reads and writes only its simpler name-keyed layout,
    /// so a file Revit writes would not be read here as Revit reads it.
    /// </summary>
    internal DefinitionFile(string path)
    {
        Filename = path;
        Groups = new DefinitionGroups(this);
        foreach (string[] cells in File.ReadAllLines(path).Select(l => l.Split('\t')))
        {
            if (cells[0] == "GROUP" && cells.Length >= 2) Groups.Load(cells[1]);
            else if (cells[0] == "PARAM" && cells.Length >= 6)
                Groups[cells[4]]?.Definitions.Load(new ExternalDefinition(cells[2], new ForgeTypeId(cells[3]), Guid.Parse(cells[1]), cells[5]));
        }
    }

    public string Filename { get; }
    public DefinitionGroups Groups { get; }

    internal void Append(params string[] cells) => File.AppendAllText(Filename, string.Join("\t", cells) + "\r\n");
}

public class DefinitionGroups : IEnumerable<DefinitionGroup>
{
    private readonly DefinitionFile _file;
    private readonly List<DefinitionGroup> _groups = new();

    internal DefinitionGroups(DefinitionFile file) { _file = file; }

    public DefinitionGroup this[string name] => _groups.FirstOrDefault(g => g.Name == name);

    internal DefinitionGroup Load(string name)
    {
        var group = new DefinitionGroup(_file, name);
        _groups.Add(group);
        return group;
    }

    public DefinitionGroup Create(string name)
    {
        if (this[name] != null) throw new ArgumentException("The group " + name + " already exists.");
        _file.Append("GROUP", name);
        return Load(name);
    }

    public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class DefinitionGroup
{
    internal DefinitionGroup(DefinitionFile file, string name)
    {
        Name = name;
        Definitions = new Definitions(file, this);
    }

    public string Name { get; }
    public Definitions Definitions { get; }
}

public class Definitions : IEnumerable<Definition>
{
    private readonly DefinitionFile _file;
    private readonly DefinitionGroup _group;
    private readonly List<Definition> _items = new();

    internal Definitions(DefinitionFile file, DefinitionGroup group)
    {
        _file = file;
        _group = group;
    }

    internal void Load(Definition definition) => _items.Add(definition);

    public Definition Create(ExternalDefinitionCreationOptions options)
    {
        if (_items.Any(d => d.Name == options.Name)) throw new ArgumentException("The definition " + options.Name + " already exists.");
        // UserModifiable from the options is neither kept nor written to the file here, while
        // Revit records it in its USERMODIFIABLE column.
        var definition = new ExternalDefinition(options.Name, options.Type, Guid.NewGuid(), options.Description ?? "");
        _file.Append("PARAM", definition.GUID.ToString(), definition.Name, options.Type.TypeId, _group.Name, definition.Description);
        _items.Add(definition);
        return definition;
    }

    public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ExternalDefinition : Definition
{
    internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid, string description) : base(name)
    {
        Spec = spec;
        GUID = guid;
        Description = description;
    }

    internal ForgeTypeId Spec { get; }
    public Guid GUID { get; }
    public string Description { get; }
}

public class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId type)
    {
        Name = name;
        Type = type;
    }

    public string Name { get; }
    public ForgeTypeId Type { get; }
    public bool UserModifiable { get; set; } = true;
    public string Description { get; set; } = "";
}

public class CategorySet : IEnumerable<Category>
{
    private readonly List<Category> _items = new();

    public bool IsEmpty => _items.Count == 0;

    public bool Insert(Category category)
    {
        if (category == null || _items.Contains(category)) return false;
        _items.Add(category);
        return true;
    }

    public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class Binding { }

public abstract class ElementBinding : Binding
{
    protected ElementBinding(CategorySet categories) { Categories = categories; }

    public CategorySet Categories { get; }
}

public class InstanceBinding : ElementBinding
{
    public InstanceBinding(CategorySet categories) : base(categories) { }
}

/// <summary>
/// The document's parameter bindings. Binding a definition gives every element of its
/// categories that parameter, keyed by an internal definition of the same name.
/// </summary>
public class BindingMap
{
    private readonly Document _document;
    private readonly List<KeyValuePair<Definition, Binding>> _entries = new();

    internal BindingMap(Document document) { _document = document; }

    public bool Insert(Definition key, Binding binding, ForgeTypeId groupTypeId)
    {
        if (_entries.Any(e => e.Key.Name == key.Name)) return false;
        var entry = new KeyValuePair<Definition, Binding>(new InternalDefinition(key.Name), binding);
        var storage = SpecTypeId.StorageOf((key as ExternalDefinition)?.Spec ?? SpecTypeId.String.Text);
        var categories = (binding as ElementBinding)?.Categories ?? new CategorySet();
        var added = new List<Parameter>();
        _document.Changing(() =>
        {
            _entries.Remove(entry);
            foreach (var parameter in added) parameter.Element.RemoveParameter(parameter);
        });
        _entries.Add(entry);
        foreach (var element in _document.Elements.Where(e => e is not ElementType && categories.Contains(e.Category) && e.LookupParameter(key.Name) == null))
            added.Add(element.AddParameter(new Parameter(entry.Key, storage, null, false)));
        return true;
    }

    public DefinitionBindingMapIterator ForwardIterator() => new(_entries.ToList());
}

public class DefinitionBindingMapIterator
{
    private readonly List<KeyValuePair<Definition, Binding>> _entries;
    private int _index = -1;

    internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries) { _entries = entries; }

    public bool MoveNext() => ++_index < _entries.Count;
    public Definition Key => _entries[_index].Key;
    public object Current => _entries[_index].Value;
}
