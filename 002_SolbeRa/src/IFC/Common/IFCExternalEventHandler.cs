using System;
using Autodesk.Revit.UI;

namespace SolbeRa.IFC.Common
{
    /// <summary>
    /// Sets the pending action; the command hub dispatches.
    /// A single external event instance with a pending-action dispatcher.
    /// </summary>
    internal sealed class IFCExternalEventHandler : IExternalEventHandler
    {
        private readonly IFCCommandHub _hub;
        internal IFCAction PendingAction = IFCAction.None;

        public IFCExternalEventHandler(IFCCommandHub hub)
        {
            _hub = hub ?? throw new ArgumentNullException(nameof(hub));
        }

        public string GetName() => "КУКАЙ IFC";

        public void Execute(UIApplication app)
        {
            // Only one action is held, so a second raise before execution replaces the first.
            var action = PendingAction;
            // Clearing first means a raise made during dispatch is kept for the next run rather
            // than wiped afterwards.
            PendingAction = IFCAction.None; // clear BEFORE dispatch so re-entrancy is safe

            // None, or any action without a case here, does nothing.
            switch (action)
            {
                case IFCAction.Validate:
                    _hub.ExecuteValidate(app);
                    break;
                case IFCAction.Fix:
                    _hub.ExecuteFix(app);
                    break;
                case IFCAction.Export:
                    _hub.ExecuteExport(app);
                    break;
            }
        }
    }
}
