// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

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
    public bool IsFamilyDocument { get; set; }
    public Family OwnerFamily { get; set; }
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

    /// <summary>Records a change to an element; without a started transaction the change is refused.</summary>
    internal void Changing(Action undo, ElementId changed = null)
    {
        if (OpenTransaction == null)
            throw new InvalidOperationException("Modification of the document is forbidden outside of a transaction.");
        OpenTransaction.Undo.Push(undo);
        if (changed != null) OpenTransaction.Modified.Add(changed);
    }

    /// <summary>Posts a failure to the open transaction; it is processed when the transaction ends.</summary>
    public void PostFailure(FailureMessage failure)
    {
        if (OpenTransaction == null) throw new InvalidOperationException("Failures are posted inside a transaction.");
        OpenTransaction.Failures.Add(failure);
    }
}

public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

public class Transaction : IDisposable
{
    private readonly Document _document;
    internal readonly Stack<Action> Undo = new();
    internal readonly HashSet<ElementId> Modified = new();
    internal readonly List<FailureMessage> Failures = new();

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

    /// <summary>
    /// Posted failures go to the FailuresProcessing handlers first. A handler's rollback, or an
    /// error left unresolved, rolls the transaction back; otherwise it commits and the session
    /// hears of the changed elements.
    /// </summary>
    public TransactionStatus Commit()
    {
        if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
        if (Failures.Count > 0)
        {
            var args = new FailuresProcessingEventArgs(new FailuresAccessor(Name, Failures));
            _document.Application.RaiseFailuresProcessing(args);
            Failures.Clear();
            if (args.ProcessingResult == FailureProcessingResult.ProceedWithRollBack
                || args.GetFailuresAccessor().Messages.Any(m => m.GetSeverity() >= FailureSeverity.Error))
                return RollBack();
        }
        _document.OpenTransaction = null;
        Status = TransactionStatus.Committed;
        if (Modified.Count > 0)
            _document.Application.RaiseDocumentChanged(new DocumentChangedEventArgs(_document, new List<ElementId>(), Modified.ToList(), new List<ElementId>()));
        return Status;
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
