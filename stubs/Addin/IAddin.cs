// Stand-in for the Vantage service framework (not available here): the contract of an add-in that the service
// finds through its MEF export and then hands requests, custom events and scheduler events.
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.Vantage.Addin
{
    public interface IAddin
    {
        string Name { get; }

        Response HandleRequest(Request req, Action<Response> progressCallback);

        void OnCustomEvents(Event e);

        void OnSchedulerEvent(ScheduleEventArgs eventArgs);
    }
}
