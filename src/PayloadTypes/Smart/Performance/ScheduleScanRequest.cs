namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    #region Namespaces

    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;

    #endregion

    /// <summary>
    /// Set scheduling Scan and query scanning state
    /// </summary>
    public class ScheduleScanRequest : Serialization<ScheduleScanRequest>
    {
        /// <summary>
        /// Get or set scanning type
        /// </summary>
        [JsonProperty("scantype")]
        public string ScanType { get; set; }

        /// <summary>
        /// Get or set scheduling freq
        /// </summary>
        [JsonProperty("frequency")]
        public string Frequency { get; set; }

        /// <summary>
        /// Get or set  day
        /// </summary>
        [JsonProperty("day")]
        public string Day { get; set; }

        /// <summary>
        /// Get or set time
        /// </summary>
        [JsonProperty("time")]
        public string Time { get; set; }

        /// <summary>
        /// Get or set array, indicate the day of month.
        /// </summary>
        [JsonProperty("date")]
        public int[] Date { get; set; }
    }
}
