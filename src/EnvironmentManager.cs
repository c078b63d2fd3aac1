namespace Evritra.Vantage.SmartPerformanceAddin
{
    /// <summary>
    /// State of the add-in's run that its parts share.
    /// </summary>
    public static class EnvironmentManager
    {
        /// <summary>
        /// True while a scheduled scan runs; the scheduler then records its metrics itself.
        /// </summary>
        public static bool IsScheduleScan { get; set; }
    }
}
