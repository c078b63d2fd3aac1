namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    #region Namespaces

    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;

    #endregion

    /// <summary>
    /// This model holds the status for the schedule scan
    /// </summary>
    public class ScheduleScanStatus : Serialization<ScheduleScanStatus>
    {
        /// <summary>
        /// Gets or sets the status for the schedule scan
        /// </summary>
        [JsonProperty("scanstatus")]
        public string ScanStatus { get; set; }
    }
}
