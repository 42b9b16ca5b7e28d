// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

/// <summary>
/// No window here: a task dialog is one console line, title and text. The session's
/// DialogBoxShowing handlers see it first (its id is the title) and may answer it.
/// </summary>
public static class TaskDialog
{
    public static TaskDialogResult Show(string title, string mainInstruction)
    {
        var showing = new TaskDialogShowingEventArgs(title, mainInstruction);
        UIApplication.Session?.RaiseDialogBoxShowing(showing);
        var result = showing.Result == 0 ? TaskDialogResult.Close : (TaskDialogResult)showing.Result;
        Console.WriteLine("[TaskDialog] " + title + ": " + (mainInstruction ?? "").Replace("\r", "").Replace('\n', ' ')
            + (showing.Result == 0 ? "" : " -> " + result));
        return result;
    }
}
