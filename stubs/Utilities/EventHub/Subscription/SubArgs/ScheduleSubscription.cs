// Stand-in for the Vantage service framework (not available here): one scheduled task and its triggers.
namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class ScheduleSubscription
    {
        public string TaskName { get; set; }

        public ScheduleTrigger[] Triggers { get; set; }
    }
}
