/*
 * Data shapes for per-service checking-day settings and for a content-managed settings record.
 * Only the content-managed record gains serialization helpers from its base class; the other two
 * are plain property bags.
 */
namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes
{
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    public class SmartServiceSettings
    {
        /// <summary>
        /// Starts as null until assigned, because no default list is created.
        /// </summary>
        public List<SmartServiceSetting> Settings { get; set; }
    }

    public class SmartServiceSetting 
    {
        public string ServiceName { get; set; }
        public Dictionary<int, string> CheckDaysConfig { get; set; }
    }

    /// <summary>
    /// Every field is a string, including the dates and revision, so any parsing of them is left to
    /// callers.
    /// </summary>
    public class SmartServiceSettingsCMS : Serialization<SmartServiceSettingsCMS>
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string LastModified { get; set; }
        public string Revision { get; set; }

        public string Description { get; set; }

        public string Image { get; set; }

        public string Action { get; set; }

        public string ActionType { get; set; }

        public string ActionLink { get; set; }

        public string Channels { get; set; }

        public string CommonRules { get; set; }

        public string CampaignRules { get; set; }

        public string DisplayStartDate { get; set; }

        public string DisplayEndDate { get; set; }

    }
}
