// Stand-in for the Vantage service framework (not available here): the add-in log.
namespace Evritra.VantageService.Utilities.LogUtil
{
    public static class LogUtil
    {
        public static Logger Logger { get; } = new Logger();
    }
}
