/*
 * Decides, when the daily reminder task fires, whether the user's subscription is due a reminder
 * and, if it is, queues a message through a messaging request over RPC. IsExpireRemindTaskExists
 * and CreateExpireRemindScheduleTask look up and register the scheduled task, whose name comes
 * from SmartServiceName, and OnExpireRemindTask is the work done when it runs. SmartServiceName
 * must be set before any of these calls, and SubscriptionStateAgent must be set before
 * OnExpireRemindTask, which copies the name onto it before asking for the state.
 */
using System;
using System.Collections.Generic;
using Evritra.Vantage.SmartPerformanceAddin.Entry;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.SmartPerformanceAddin
{
    using RpcClient = Evritra.Vantage.RpcClient.RpcClient;

    /// <summary>
    /// Reminds a subscribed user, on the checking days, that the subscription is about to expire.
    /// </summary>
    public class ExpireRemindAgent
    {
        public string SmartServiceName { get; set; }

        public ISubscriptionStateAgent SubscriptionStateAgent { get; set; }

        /// <summary>
        /// Derived on every read, so for a service named "Foo" the task is "Foo.ExpireReminder";
        /// with no name set it is ".ExpireReminder".
        /// </summary>
        private string ExpireRemindTaskName
        {
            get { return SmartServiceName + ".ExpireReminder"; }
        }

        public bool IsExpireRemindTaskExists()
        {
            var isExists = false;
            // Existence is inferred: any exception from GetNextRunTime, whatever its cause, is
            // taken to mean the task is absent.
            try
            {
                EventHelper.GetNextRunTime(ExpireRemindTaskName);
                isExists = true;
            }
            catch
            {
            }

            return isExists;
        }

        /// <summary>
        /// Creates the daily reminder task, at a time between 09:00 and 18:00
        /// </summary>
        public void CreateExpireRemindScheduleTask()
        {
            try
            {
                // The upper bounds are excluded, so the first run falls between 09:00 and 17:54
                // today; for example, 10 and 30 give today at 10:30.
                var firstDateTime = DateTime.Today.AddHours(Random.GetRandomNumber(9, 18)).AddMinutes(Random.GetRandomNumber(0, 55));
                var scheduleSubArgs = new ScheduleSubArgs
                {
                    Schedules = new[]
                    {
                        new ScheduleSubscription
                        {
                            TaskName = ExpireRemindTaskName,
                            Triggers = new[] { ScheduleTrigger.CreateDailyTrigger(firstDateTime.ToString("s"), "00:00:00") }
                        }
                    }
                };

                // A failed registration is only logged, so the caller is not told; a later
                // IsExpireRemindTaskExists call still returns false.
                var result = EventHelper.RegisterEvent(scheduleSubArgs);
                LogUtil.Logger.Info(string.Format("Create expire reminder task, {0}\n{1}", result, scheduleSubArgs.ToJson()));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("got exception when CreateExpireRemindScheduleTask:" + e.Message);
            }
        }

        public void OnExpireRemindTask()
        {
            string serviceTag;
            string mtm;
            // Only the service tag is used here; mtm is read but not passed on.
            ServiceTagsAgent.GetServiceTag(out serviceTag, out mtm);
            SubscriptionStateAgent.SmartServiceName = SmartServiceName;
            // This asks the orders service afresh and rewrites the cached state, rather than
            // reading the cached copy.
            CachedSubscrptionState state = SubscriptionStateAgent.GetSubscriptionState(serviceTag);
            if (state == null || state.SubscribeState != CacheState.Subscribed || state.SubscriptionDetail == null)
            {
                LogUtil.Logger.Info("Not subscribed, no expire reminder.");
                return;
            }

            Data order = state.SubscriptionDetail;
            // Summary data that carries nowTime measures from nowTime; any other data, or summary
            // data without it, measures from currentTime. The type is compared ignoring case.
            DateTime time = order.dataType != null && order.dataType.Equals(CloudDataType.Summary.ToString(), StringComparison.InvariantCultureIgnoreCase) && order.nowTime.HasValue
                ? order.nowTime.Value
                : order.currentTime;
            // The fractional gap is turned into whole days by CalculateRemainDays; for example,
            // expiry 7.4 days after the reference time passes 7.4.
            int remainDays = new SubscriptionStatus().CalculateRemainDays((order.expiredTime - time).TotalDays);

            Dictionary<string, string> checkingDays = SubscriptionStateAgent.GetCheckingDays();
            string messageId;
            // Only an exact match sends anything, so a day on which the task did not run is not
            // made up on a later day.
            if (checkingDays == null || !checkingDays.TryGetValue(remainDays.ToString(), out messageId))
            {
                LogUtil.Logger.Info(string.Format("{0} days to expire is not a checking day, no expire reminder.", remainDays));
                return;
            }

            // The remaining days go into the message as the _EXPIRY_DAYS_ substitution, so the
            // text can show the count.
            MessageQueueRequest msgReq = new MessageQueueRequest()
            {
                Id = messageId,
                AssociatedApp = "E046963F.EvritraCompanion_k1h2ywk1493x8",
                RequestingComponent = "Evritra.Vantage.SmartPerformanceAddin",
                Resources = new[] { new Substitution() { Key = "_EXPIRY_DAYS_", Value = remainDays.ToString() } }
            };
            Request req = new Request
            {
                Contract = "SystemManagement.Messaging",
                Command = "Queue-Message",
                Payload = msgReq.ToJson()
            };

            RpcClient msgRpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            // The reply is only logged; nothing in this method catches exceptions, so failures
            // here or in GetCheckingDays reach the caller.
            var ret = msgRpcClient.MakeRequest(req.ToJson(), null, null);
            LogUtil.Logger.Info("Get expire reminder response:\n" + ret);
        }
    }
}
