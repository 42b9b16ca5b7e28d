// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.UI;

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

/// <summary>
/// A request to run a handler on the host's thread. Raise only queues it; the host runs the
/// queued handlers (<see cref="RunRaised"/>) when it is idle.
/// </summary>
public class ExternalEvent
{
    private static readonly Queue<ExternalEvent> Raised = new();
    private readonly IExternalEventHandler _handler;
    private bool _pending;

    private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

    public static ExternalEvent Create(IExternalEventHandler handler) => new(handler ?? throw new ArgumentNullException(nameof(handler)));

    public ExternalEventRequest Raise()
    {
        lock (Raised)
        {
            if (_pending) return ExternalEventRequest.Pending;
            _pending = true;
            Raised.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }
    }

    /// <summary>Host part: runs every handler raised so far, in order; returns how many ran.</summary>
    public static int RunRaised(UIApplication app)
    {
        int ran = 0;
        while (true)
        {
            ExternalEvent next;
            lock (Raised)
            {
                if (!Raised.TryDequeue(out next)) return ran;
                next._pending = false;
            }
            next._handler.Execute(app);
            ran++;
        }
    }
}
