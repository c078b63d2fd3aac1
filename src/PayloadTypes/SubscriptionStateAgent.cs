namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes
{
    using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;

    /// <summary>
    /// Used to store client subcription state.
    /// </summary>
    public class CachedSubscrptionState : Serialization<CachedSubscrptionState>
    {
        /// <summary>
        /// Get or set last checking time
        /// </summary>
        [JsonProperty("lastCacheName")]
        public string LastCacheTime { get; set; }

        /// <summary>
        /// Get or set subscribe state
        /// </summary>
        [JsonProperty("subscribeState")]
        public CacheState SubscribeState { get; set; }

        /// <summary>
        /// Detail subscription information
        /// </summary>
        [JsonProperty("subscriptionDetail")]
        public Data SubscriptionDetail { get; set; }
    }

    /// <summary>
    /// Comfirm user subcription state.
    /// </summary>
    public enum CacheState
    {
        /// <summary>
        /// Unsubscribed user
        /// </summary>
        NotSubscribed = 0,
        /// <summary>
        /// Subscribed user
        /// </summary>
        Subscribed = 1
    }
}
