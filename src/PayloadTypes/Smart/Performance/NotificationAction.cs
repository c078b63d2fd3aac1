namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    #region Namespaces

    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;

    #endregion

    /// <summary>
    /// The Notification class is used to post a notification to History. 
    /// Note that the notification will only be displayed when the History Event is selected.
    /// </summary>
    public class NotificationAction : Serialization<NotificationAction>
    {
        /// <summary>
        /// Get or Set NotificationID.
        /// </summary>
        [JsonProperty("notificationId")]
        public string NotificationID { get; set; }

        /// <summary>
        /// Get or set notificationArguments.
        /// </summary>
        [JsonProperty("notificationArguments")]
        public string NotificationArguments { get; set; }

        /// <summary>
        /// Get or set Plugin Name.
        /// </summary>
        [JsonProperty("plugin")]
        public string PluginName { get; set; }
    }
}
