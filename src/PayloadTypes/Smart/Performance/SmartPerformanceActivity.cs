namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    #region Namespaces

    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;

    #endregion

    /// <summary>
    /// usage data
    /// </summary>
    public class SmartPerformanceActivity : Serialization<SmartPerformanceActivity>
    {
        /// <summary>
        /// check whether smart performance window is open
        /// </summary>
        [JsonProperty("issmartperformanceopened")]
        public string IsSmartPerformanceOpened { get; set; }

        /// <summary>
        /// check whether user run free scan
        /// </summary>
        [JsonProperty("hasuserrunfreepcscan")]
        public string HasUserRunFreePCScan { get; set; }

        /// <summary>
        /// check whether user has subscribed service
        /// </summary>
        [JsonProperty("issubscribed")]
        public string IsSubscribed { get; set; }
    }
}
