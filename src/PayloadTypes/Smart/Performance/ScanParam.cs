namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    using Newtonsoft.Json;
    using Evritra.VantageService.Utilities.SerializeUtil;

    /// <summary>
    /// Parameter of a scan, as its metrics record it.
    /// </summary>
    public class ScanParam : Serialization<ScanParam>
    {
        /// <summary>
        /// Get or set the scan's name.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Get or set whether it was the first scan.
        /// </summary>
        [JsonProperty("firstScan")]
        public bool FirstScan { get; set; }
    }
}
