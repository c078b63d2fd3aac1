namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    using Newtonsoft.Json;
    using Evritra.VantageService.Utilities.SerializeUtil;

    /// <summary>
    /// Scanning state
    /// </summary>
    public class ScanState : Serialization<ScanState>
    {
        /// <summary>
        ///Get or set scanning state
        /// </summary>
        [JsonProperty("state")]
        public bool State { get; set; }
    }
}
