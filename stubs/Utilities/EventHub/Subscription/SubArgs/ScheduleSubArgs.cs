// Stand-in for the Vantage service framework (not available here): scheduled tasks to register.
namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class ScheduleSubArgs
    {
        public ScheduleSubscription[] Schedules { get; set; }
    }
}
