// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

/// <summary>
/// An open model: its elements, parameter bindings and project location. Changes are allowed
/// only inside a started <see cref="Transaction"/>, which records how to undo each of them.
/// </summary>
public partial class Document
{
    private readonly List<Element> _elements = new();
    private long _nextId = 1;
    internal Transaction OpenTransaction;

    public Document(Application application, string title, string pathName = "")
    {
        Application = application;
        Title = title;
        PathName = pathName;
        Settings = new Settings(this);
        ParameterBindings = new BindingMap(this);
        ActiveProjectLocation = new ProjectLocation(this);
        ProjectInformation = Add(new ProjectInfo(), BuiltInCategory.OST_ProjectInformation);
    }

    public Application Application { get; }
    public string Title { get; }
    public string PathName { get; }
    public bool IsDetached { get; set; }
    public bool IsWorkshared { get; set; }
    public Settings Settings { get; }
    public BindingMap ParameterBindings { get; }
    public ProjectInfo ProjectInformation { get; }
    public ProjectLocation ActiveProjectLocation { get; }
    public View ActiveView { get; set; }

    internal IEnumerable<Element> Elements => _elements;

    /// <summary>Host part: puts a new element into the model, outside any transaction.</summary>
    public T Add<T>(T element, BuiltInCategory? category = null) where T : Element
    {
        element.Document = this;
        element.Id = new ElementId(_nextId++);
        element.UniqueId ??= Guid.NewGuid().ToString() + "-" + element.Id.Value.ToString("x8");
        if (category.HasValue) element.Category = Category.GetCategory(this, category.Value);
        _elements.Add(element);
        return element;
    }

    public Element GetElement(ElementId id) => _elements.FirstOrDefault(e => e.Id == id);

    public Element GetElement(string uniqueId) => _elements.FirstOrDefault(e => e.UniqueId == uniqueId);

    /// <summary>Records a change; without a started transaction the change is refused.</summary>
    internal void Changing(Action undo)
    {
        if (OpenTransaction == null)
            throw new InvalidOperationException("Modification of the document is forbidden outside of a transaction.");
        OpenTransaction.Undo.Push(undo);
    }
}

public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

public class Transaction : IDisposable
{
    private readonly Document _document;
    internal readonly Stack<Action> Undo = new();

    public Transaction(Document document, string name)
    {
        _document = document;
        Name = name;
    }

    public string Name { get; }
    public TransactionStatus Status { get; private set; }

    public TransactionStatus Start()
    {
        if (Status != TransactionStatus.Uninitialized || _document.OpenTransaction != null)
            throw new InvalidOperationException("A transaction is already open in this document.");
        _document.OpenTransaction = this;
        return Status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
        _document.OpenTransaction = null;
        return Status = TransactionStatus.Committed;
    }

    /// <summary>Undoes every change made since Start, newest first.</summary>
    public TransactionStatus RollBack()
    {
        if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
        while (Undo.Count > 0) Undo.Pop()();
        _document.OpenTransaction = null;
        return Status = TransactionStatus.RolledBack;
    }

    public void Dispose()
    {
        if (Status == TransactionStatus.Started) RollBack();
    }
}
