/*
 * Builds an anonymous object carrying the five scan-event fields, each passed through unchanged as
 * a string.
 */
namespace Evritra.Vantage.SmartPerformanceAddin.Entry
{
    public class EventFactory
    {
        public static object CreateScanEvent(string taskname, string taskcount, string taskparm, string taskresult, string taskduration)
        {
            return new
            {
                TaskName = taskname,
                TaskCount = taskcount,
                TaskParm = taskparm,
                TaskResult = taskresult,
                TaskDuration = taskduration
            };
        }
    }
}
