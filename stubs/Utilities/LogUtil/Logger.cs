// Stand-in for the Vantage service framework (not available here): writes one line a message to standard error.
using System;

namespace Evritra.VantageService.Utilities.LogUtil
{
    public class Logger
    {
        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        public void Debug(string message) => Write("DEBUG", message);

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message);
        }
    }
}
