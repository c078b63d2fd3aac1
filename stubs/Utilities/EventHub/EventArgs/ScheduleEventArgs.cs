// Stand-in for the Vantage service framework (not available here): the scheduled task that came due.
namespace Evritra.VantageService.Utilities.EventHub.EventArgs
{
    public class ScheduleEventArgs
    {
        public string TaskName { get; set; }
    }
}
