namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    /// <summary>
    /// What was fixed since the last monthly report.
    /// </summary>
    public class MonthlyReportData
    {
        /// <summary>
        /// Get or set the number of tune issues fixed.
        /// </summary>
        public int TuneCount { get; set; }

        /// <summary>
        /// Get or set the bytes of tune issues fixed.
        /// </summary>
        public ulong TuneSize { get; set; }

        /// <summary>
        /// Get or set the number of boost issues fixed.
        /// </summary>
        public int BoostCount { get; set; }

        /// <summary>
        /// Get or set the bytes of boost issues fixed.
        /// </summary>
        public ulong BoostSize { get; set; }

        /// <summary>
        /// Get or set the number of secure issues fixed.
        /// </summary>
        public int SecureCount { get; set; }
    }
}
