/*
 * Works out whether a service tag holds an active subscription by asking the orders service over
 * HTTP, and stores the result as JSON in the current user's add-in settings. GetSubscriptionState
 * always writes that cache, even when the check fails, and GetCachedSubscriptionState reads it
 * back without going to the network. GetCheckingDays supplies, per smart service, the reminder
 * days and message ids from a settings file beside the assembly. All three depend on
 * SmartServiceName being set first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Evritra.Vantage.SmartPerformanceAddin.Entry;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;

namespace Evritra.Vantage.SmartPerformanceAddin
{
    /// <summary>
    /// Asks the orders service for the subscription of a smart service, and keeps the answer in the add-in settings.
    /// </summary>
    public class SubscriptionStateAgent : ISubscriptionStateAgent
    {
        public string SmartServiceName { get; set; }

        private string CacheName
        {
            get { return SmartServiceName + ".SubscriptionState"; }
        }

        public CachedSubscrptionState GetSubscriptionState(string serviceTag)
        {
            // The result starts as NotSubscribed with the time of the check, so any failure below
            // leaves this default to be returned and cached.
            var state = new CachedSubscrptionState
            {
                LastCacheTime = DateTime.Now.ToString("s"),
                SubscribeState = CacheState.NotSubscribed
            };

            try
            {
                string serialNum;
                string mtm;
                // The serial number read here is not used; the query takes the serviceTag argument
                // and the machine's mtm.
                ServiceTagsAgent.GetServiceTag(out serialNum, out mtm);
                SubscriptionStatus subscriptionStatus = new SubscriptionStatus();
                string url = ServiceTagsAgent.IsProduction() ? "orders.example" : "staging.orders.example";
                string requestUrl = "https://" + url + "/api/v4/upsell/smart/getorders?serialNumber=" + serviceTag + "&mtm=" + mtm
                    + "&source=COMPANION&clientTag=SmartPerformanceAddin&hash=" + subscriptionStatus.CalculateHashValue(serviceTag, mtm);

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "VantageService/SmartPerformanceAddin");
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    client.DefaultRequestHeaders.Add("source", "COMPANION");
                    // Result blocks until the reply arrives and wraps failures in an
                    // AggregateException, which is why the warning below reports the inner
                    // exception.
                    var result = JsonConvert.DeserializeObject<SubscriptionApiResult>(client.GetStringAsync(requestUrl).Result);
                    // A null reply or missing data hands null to SelectOrder.
                    state.SubscriptionDetail = subscriptionStatus.SelectOrder(result?.data);
                }

                // Only an active selected order counts as subscribed; an inactive order is still
                // kept in SubscriptionDetail while the state stays NotSubscribed.
                if (state.SubscriptionDetail != null && subscriptionStatus.CheckSubscriptionState(state.SubscriptionDetail) == SubscriptionState.ACTIVE)
                {
                    state.SubscribeState = CacheState.Subscribed;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while checking subscription state, taken as not subscribed, " + (e.InnerException ?? e).Message);
            }

            LogUtil.Logger.Info(string.Format("Checked {0} subscription state:{1}", SmartServiceName, state.SubscribeState));
            // The write sits outside the try, so a failed check replaces any earlier Subscribed
            // entry with NotSubscribed.
            AddinSetting.CurrentUser.Write(CacheName, state.ToJson());
            return state;
        }

        public CachedSubscrptionState GetCachedSubscriptionState()
        {
            // Returns whatever FromJson makes of the stored text.
            return CachedSubscrptionState.FromJson(AddinSetting.CurrentUser.Read(CacheName));
        }

        /// <summary>
        /// The checking days of this smart service, from SmartServiceSettings.json beside the add-in: days to expire, message id
        /// </summary>
        public Dictionary<string, string> GetCheckingDays()
        {
            var file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SmartServiceSettings.json");
            // A missing file or malformed JSON throws from here; nothing in this method catches
            // it.
            var settings = JsonConvert.DeserializeObject<SmartServiceSettings>(File.ReadAllText(file));
            // The first entry whose name equals SmartServiceName exactly is used; no match yields
            // an empty dictionary.
            var setting = settings?.Settings?.Find(item => item.ServiceName == SmartServiceName);
            // Keys become text so callers look up by day count, such as "7"; two keys with the
            // same text make ToDictionary throw.
            return setting?.CheckDaysConfig?.ToDictionary(item => item.Key.ToString(), item => item.Value) ?? new Dictionary<string, string>();
        }
    }
}
