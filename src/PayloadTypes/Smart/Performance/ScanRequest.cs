namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    using Newtonsoft.Json;
    using Evritra.VantageService.Utilities.SerializeUtil;

    /// <summary>
    /// Request to do quick scan and full scan.
    /// </summary>
    public class ScanRequest : Serialization<ScanRequest>
    {
        /// <summary>
        /// Get or set scanning type, including "QuickScan", "AdvancedScan", "CustomScan".
        /// </summary>
        [JsonProperty("scantype")]
        public string ScanType { get; set; }

        /// <summary>
        /// Get or set first scanning, default is false. 
        /// </summary>
        [JsonProperty("firstScan")]
        public bool FirstScan { get; set; }
    }
}
