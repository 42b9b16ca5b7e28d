// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.DB.Events;

public class FailuresProcessingEventArgs : EventArgs
{
    private readonly FailuresAccessor _accessor;

    internal FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }

    internal FailureProcessingResult ProcessingResult { get; private set; }

    public FailuresAccessor GetFailuresAccessor() => _accessor;
    public void SetProcessingResult(FailureProcessingResult result) => ProcessingResult = result;
}
