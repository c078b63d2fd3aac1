namespace Evritra.Vantage.SmartPerformanceAddin
{
    using Evritra.Vantage.SmartPerformanceAddin.Entry;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.LogUtil;

    /// <summary>
    /// Records the metrics of a task; with no metrics service named, they go to the add-in log.
    /// </summary>
    public static class MetricsRecorder
    {
        public static void SendMetricsData(string taskName, string taskCount, string taskParm, string taskResult, string taskDuration)
        {
            LogUtil.Logger.Info("Metrics: " + EventFactory.CreateScanEvent(taskName, taskCount, taskParm, taskResult, taskDuration).ToJson());
        }
    }
}
