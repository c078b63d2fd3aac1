// Stand-in for the Vantage service framework (not available here): system restart.
// Plain: it only logs; it never restarts this machine.
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities
{
    public static class ExitWindows
    {
        public static void RestartSystem()
        {
            LogUtil.LogUtil.Logger.Info("RestartSystem requested (stand-in: this machine is not restarted)");
        }
    }
}
