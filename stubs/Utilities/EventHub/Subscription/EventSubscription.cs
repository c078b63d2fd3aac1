// Stand-in for the Vantage service framework (not available here): a subscription to a custom event.
namespace Evritra.VantageService.Utilities.EventHub.Subscription
{
    public class EventSubscription
    {
        public string Name { get; set; }
    }
}
