// Stand-in for the Vantage service framework (not available here): a custom event.
namespace Evritra.VantageService.Utilities.EventHub
{
    public class Event
    {
        public string Name { get; set; }

        public string EventArgs { get; set; }
    }
}
