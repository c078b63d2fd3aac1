namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    #region Namespaces

    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;
    using System;

    #endregion

    /// <summary>
    /// Provide the next scanning time
    /// </summary>
    public class Scantime : Serialization<Scantime>
    {
        /// <summary>
        /// Get or set Next time to scan.
        /// </summary>
        [JsonProperty("nextruntime")]
        public Nullable<DateTime> NextRunTime { get; set; }
    }
}
