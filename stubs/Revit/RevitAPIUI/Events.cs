// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.UI.Events;

/// <summary>A dialog about to show; a handler may answer it in the user's place.</summary>
public class DialogBoxShowingEventArgs : EventArgs
{
    public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }

    public string DialogId { get; }

    /// <summary>The answer a handler gave; 0 when none did.</summary>
    public int Result { get; private set; }

    public virtual bool OverrideResult(int result)
    {
        Result = result;
        return true;
    }
}

public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
{
    public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }

    public string Message { get; }

    /// <summary>A task dialog takes only the codes of its buttons.</summary>
    public override bool OverrideResult(int result) =>
        Enum.IsDefined(typeof(TaskDialogResult), result) && result != 0 && base.OverrideResult(result);
}

public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
{
    public MessageBoxShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }

    public string Message { get; }
}
