namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    using Newtonsoft.Json;
    using Evritra.VantageService.Utilities.SerializeUtil;

    /// <summary>
    /// Get scanning history
    /// </summary>
    public class HistoryRequest : Serialization<HistoryRequest>
    {
        /// <summary>
        /// Get or set Date filter
        /// </summary>
        [JsonProperty("datefilterType")]
        public string DatefilterType { get; set; }

        /// <summary>
        /// Get or set From date
        /// Format:yyyyMMddHHmmss  20190209XXXXXX
        /// </summary>
        [JsonProperty("fromdate")]
        public string FromDate { get; set; }

        /// <summary>
        /// Get or set To date
        /// Format:yyyyMMddHHmmss  20190209XXXXXX
        /// </summary>
        [JsonProperty("todate")]
        public string ToDate { get; set; }
    }
}
