// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.UI;

public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

/// <summary>No window here: a task dialog is one console line, title and text.</summary>
public static class TaskDialog
{
    public static TaskDialogResult Show(string title, string mainInstruction)
    {
        Console.WriteLine("[TaskDialog] " + title + ": " + (mainInstruction ?? "").Replace("\r", "").Replace('\n', ' '));
        return TaskDialogResult.Close;
    }
}
