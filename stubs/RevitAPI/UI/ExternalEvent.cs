// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    /// <summary>Raise runs the handler at once with the session's UIApplication (Revit would run it when idle).</summary>
    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            _handler.Execute(UIApplication.Session);
            return ExternalEventRequest.Accepted;
        }
    }
}
