namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    using Newtonsoft.Json;
    using Evritra.VantageService.Utilities.SerializeUtil;

    /// <summary>
    /// Addin setting keys
    /// </summary>
    public class AddinSettingConst
    {
        /// <summary>
        /// This key names where the last scan time is stored, so changing the text leaves values
        /// saved under the old key unread.
        /// </summary>
        public static string LastScanTime { get; } = "SmartPerformance.LastScanTime";
    }

    /// <summary>
    /// Response refer to PC last scanning time.
    /// </summary>
    public class GetLastScanTimeResponse : Serialization<GetLastScanTimeResponse>
    {
        /// <summary>
        /// The last scanning time
        /// </summary>
        [JsonProperty("lastScanTime")]
        public string LastScanTime { get; set; }
    }
}
