// Stand-in for the Vantage service framework (not available here): the base class of add-ins.
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.Vantage.Addin
{
    public abstract class AddinBase : IAddin
    {
        public abstract string Name { get; }

        public abstract Response HandleRequest(Request req, Action<Response> progressCallback);

        public virtual void OnCustomEvents(Event e)
        {
        }

        public virtual void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
        }
    }
}
