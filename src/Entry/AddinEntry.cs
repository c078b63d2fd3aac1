/*
 * Hosts the smart-performance add-in. The framework finds AddinEntry through its MEF export, sends
 * contract requests to RequestDispatcher, and delivers custom and scheduler events to it.
 * Construction registers the messaging custom event and creates the monthly-report and
 * expiry-reminder scheduled tasks when they are missing. A scheduler event either goes to the
 * report or reminder agents or, if the readiness check passes, runs a scan or scan-and-fix through
 * the same dispatcher, records timing metrics and queues notifications. Notifications are JSON
 * requests built here and sent over RpcClient on background tasks; answering the reboot
 * notification with the reboot choice restarts the system.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Threading.Tasks;
using Evritra.Vantage.Addin;
using Evritra.Vantage.SmartPerformanceAddin.ContractHandlers;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.LogUtil;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.SmartPerformanceAddin.Entry
{
    using RpcClient = Evritra.Vantage.RpcClient.RpcClient;

    /// <summary>
    /// Export AddinEntry for Vantage framework
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        /// <summary>
        /// Name of the custom event registered in the constructor and matched in OnCustomEvents;
        /// its arguments carry a serialized NotificationAction.
        /// </summary>
        private const string CustomMessageActionName = "EvritraSmartPerformanceAddin_MessagingNotification";
        /// <summary>
        /// Message id shared by BuildRequest("reboot") and OnMessageAction, so the reply to the
        /// reboot notification can be recognised.
        /// </summary>
        private const string RebootMessageNotificationID = "061094A7-31D2-4D5C-93B3-1A391D912294";

        /// <summary>
        /// These four constants fill the envelope of every notification request: contract and
        /// command pick the message-queue handler, and the other two go into the payload.
        /// </summary>
        private const string ContractName = "SystemManagement.Messaging";
        private const string CommandName = "Queue-Message";
        private const string AssociatedApp = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string RequestingComponent = "Evritra.Vantage.SmartPerformanceAddin";

        /// <summary>
        /// The subscription must be registered before this event is routed to OnCustomEvents. Each
        /// scheduled task is created only when its existence check reports it missing, so
        /// constructing the add-in again does not duplicate them.
        /// </summary>
        public AddinEntry() : base()
        {
            EventHelper.RegisterCustomEvent(new EventSubscription
            {
                Name = CustomMessageActionName,
            });

            if (!MonthlyReportAgent.IsMonthlyReportTaskExists())
            {
                MonthlyReportAgent.CreateMonthlyReportTask();
            }

            // OnSchedulerEvent sets the same service name when the reminder task fires.
            ExpireRemindAgent expireRemindAgent = new ExpireRemindAgent();
            expireRemindAgent.SmartServiceName = "SmartPerformance";
            if (!expireRemindAgent.IsExpireRemindTaskExists())
            {
                expireRemindAgent.CreateExpireRemindScheduleTask();
            }
        }

        /// <summary>
        /// Returns the requesting-component constant, the same value sent in every notification
        /// payload.
        /// </summary>
        public override string Name
        {
            get { return RequestingComponent; }
        }

        /// <summary>
        /// Dispatch goes through RequestDispatcher, so an unknown contract or command comes back as
        /// a 404 response rather than an exception.
        /// </summary>
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        /// <summary>
        /// Exceptions are logged and swallowed so a bad event payload cannot escape into the host.
        /// Event names other than the messaging action are only logged.
        /// </summary>
        public override void OnCustomEvents(Event e)
        {
            LogUtil.Logger.Info("Got custom event event name:" + e.Name + "\n" + e.EventArgs);
            try
            {
                if (e.Name == CustomMessageActionName)
                {
                    OnMessageAction(e.EventArgs);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("On Custom event got exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Routes by task name. The two monthly-report names go to MonthlyReportAgent, the reminder
        /// name goes to ExpireRemindAgent, and every other name triggers the readiness check and
        /// possibly a scan. Any exception is logged as a warning and ends the event.
        /// </summary>
        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            // Receives the days left on the subscription from IsSubscriptionvalid; it is passed to
            // ToastOnExpiredDays after a scan-and-fix.
            int remainDays = int.MinValue;
            try
            {
                if (eventArgs == null)
                {
                    return;
                }

                // Task names are compared ignoring case here, but the scan task names further down
                // are compared exactly.
                if (eventArgs.TaskName.Equals("Evritra.Vantage.SmartPerformance.MonthlyReport", StringComparison.InvariantCultureIgnoreCase)
                    || eventArgs.TaskName.Equals("Evritra.Vantage.SmartPerformance.DelayedMonthlyReport", StringComparison.InvariantCultureIgnoreCase))
                {
                    MonthlyReportAgent.OnMonthlyReportTask(eventArgs.TaskName);
                }
                else if (eventArgs.TaskName.Equals("SmartPerformance.ExpireReminder", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A fresh agent pair is built for each event; the reminder agent reads
                    // subscription state through the injected SubscriptionStateAgent.
                    SubscriptionStateAgent subscriptionStateAgent = new SubscriptionStateAgent();
                    ExpireRemindAgent expireRemindAgent = new ExpireRemindAgent();
                    expireRemindAgent.SubscriptionStateAgent = subscriptionStateAgent;
                    expireRemindAgent.SmartServiceName = "SmartPerformance";
                    expireRemindAgent.OnExpireRemindTask();
                }
                else
                {
                    // Reached for every task name other than the report and reminder names.
                    // Scanning goes ahead only when Get-Readiness reports a true State; a name
                    // matching neither scan task does nothing after the request is built.
                    Response actionResponse = RequestDispatcher.HandleRequest(
                        new Request { Command = "Get-Readiness", Contract = "Smart.Performance" });
                    // Fired just before a scan starts so listeners learn that a scheduled run
                    // began; it carries no arguments.
                    Event e = new Event
                    {
                        Name = "SmartPerformance.ScheduleEventStarted",
                        EventArgs = null,
                    };
                    if (SerializeUtil.Serialization<ScanState>.FromJson(actionResponse.Payload).State)
                    {
                        bool scanCancelled = false;
                        string matricsDescription;
                        int fixedCount = 0;
                        // Both scan commands share this request; each branch sets only Command.
                        ScanRequest CMDRequest = new ScanRequest();
                        CMDRequest.ScanType = "SS";
                        Request sr = new Request();
                        sr.Payload = CMDRequest.ToJson();
                        sr.Contract = "Smart.Performance";
                        if (eventArgs.TaskName == "Evritra.Vantage.SmartPerformance.SScan")
                        {
                            /****** Send leave message as starting SS ******/
                            ToasterOnUntitledProgress();

                            sr.Command = "Launch-Scan";
                            LogUtil.Logger.Info("Trigger custom event ScheduleScanInitiated when schedule scan");
                            EventHelper.FireCustomEvent(e);

                            /*** Add ScheduleScan/Scanning metrics ***/
                            Stopwatch stopwatch = new Stopwatch();

                            // The flag stays raised while the dispatch runs, and the DisposeAction
                            // lowers it when the using block ends, even if HandleRequest throws.
                            EnvironmentManager.IsScheduleScan = true;
                            Response response = null;
                            using (DisposeAction action = new DisposeAction(() =>
                            {
                                LogUtil.Logger.Info("End schedule running of Launch-Scan");
                                EnvironmentManager.IsScheduleScan = false;
                            }))
                            {
                                LogUtil.Logger.Info("Begin to schedule running of Launch-Scan");
                                stopwatch.Start();
                                response = RequestDispatcher.HandleRequest(sr);
                                stopwatch.Stop();
                            }

                            // A payload containing "state":true is read as a cancelled scan; the
                            // text must appear exactly, with no space around the colon.
                            if (response.Payload.Contains("\"state\":true"))
                            {
                                scanCancelled = true;
                            }

                            matricsDescription = scanCancelled ? "Cancel" : "Success";

                            // Duration is sent in whole seconds, and Convert.ToInt32 rounds ties
                            // to even, so 2.5 s is sent as 2 and 3.5 s as 4. A scan-only run
                            // reports a count of 0.
                            MetricsRecorder.SendMetricsData("ScheduleScan", "0", "ScheduleScan", matricsDescription, Convert.ToInt32(stopwatch.Elapsed.TotalSeconds).ToString());

                            // The completion toast is skipped for a cancelled scan.
                            if (!response.Payload.Contains("\"state\":true"))
                            {
                                ToasterOnCompletion();
                            }
                        }
                        else if (eventArgs.TaskName == "Evritra.Vantage.SmartPerformance.SScanAndFix")
                        {
                            // Scan-and-fix runs only with an active subscription; otherwise the
                            // event ends with no toasts and no metrics.
                            SubscriptionStatus subscriptionState = new SubscriptionStatus();
                            remainDays = int.MinValue;
                            if (subscriptionState.IsSubscriptionvalid(out remainDays))
                            {
                                /****** Send leave message as starting SS ******/
                                ToasterOnProgress();

                                sr.Command = "Launch-ScanAndFix";

                                LogUtil.Logger.Info("Trigger custom event ScheduleScanInitiated when schedule scan and fix");
                                EventHelper.FireCustomEvent(e);

                                /*** Add ScheduleScanAndFix/ScanningFix metrics ***/
                                Stopwatch stopwatch = new Stopwatch();

                                EnvironmentManager.IsScheduleScan = true;
                                Response response = null;
                                using (DisposeAction action = new DisposeAction(() =>
                                {
                                    LogUtil.Logger.Info("End schedule running of Launch-ScanAndFix");
                                    EnvironmentManager.IsScheduleScan = false;
                                }))
                                {
                                    LogUtil.Logger.Info("Begin to schedule running of Launch-ScanAndFix");
                                    stopwatch.Start();
                                    response = RequestDispatcher.HandleRequest(sr);
                                    stopwatch.Stop();
                                }

                                // When the scan is not cancelled, the fix count is the sum of the
                                // three result categories; for example, tune 3, boost 2 and secure
                                // 1 give 6.
                                if (response.Payload.Contains("\"state\":true"))
                                {
                                    scanCancelled = true;
                                }
                                else
                                {
                                    ScanResponse scanResponse = SerializeUtil.Serialization<ScanResponse>.FromJson(response.Payload);
                                    fixedCount = scanResponse.result.tune + scanResponse.result.boost + scanResponse.result.secure;
                                }

                                matricsDescription = scanCancelled ? "Cancel" : "Success";

                                MetricsRecorder.SendMetricsData("ScheduleScanAndFix", fixedCount.ToString(), "ScheduleScanAndFix", matricsDescription, Convert.ToInt32(stopwatch.Elapsed.TotalSeconds).ToString());

                                // "deleteonreboot":1 in the payload means a reboot is needed, so
                                // the reboot toast replaces both the completion toast and the
                                // expiry reminder.
                                if (response.Payload.Contains("\"deleteonreboot\":1"))
                                {
                                    LogUtil.Logger.Info("Got deleteonreboot value is 1");
                                    ToastOnReboot();
                                }
                                else
                                {
                                    if (!response.Payload.Contains("\"state\":true"))
                                    {
                                        ToasterOnCompletion();
                                    }

                                    // The expiry toast waits 1,200,000 ms (20 minutes) on a
                                    // background task, so it follows the completion toast without
                                    // blocking the scheduler event.
                                    Task.Run(() =>
                                    {
                                        Task.Delay(1200000).Wait();
                                        ToastOnExpiredDays(remainDays);
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while invoking OnSchedulerEvent, " + ex.Message);
            }
        }

        /// <summary>
        /// Restarts the system only when GuidEqualMethod.GuidEquals matches the notification id to
        /// the reboot message id and the arguments contain "choice=reboot" in any letter case.
        /// Empty arguments, a null parse result, or any other id do nothing beyond logging.
        /// </summary>
        public void OnMessageAction(string eventArgs)
        {
            if (!string.IsNullOrEmpty(eventArgs))
            {
                NotificationAction action = SerializeUtil.Serialization<NotificationAction>.FromJson(eventArgs);
                if (action != null)
                {
                    if (GuidEqualMethod.GuidEquals(action.NotificationID, RebootMessageNotificationID))
                    {
                        if (action.NotificationArguments.ToLowerInvariant().Contains("choice=reboot"))
                        {
                            RebootSystem();
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Info("NotificationId not match.");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a Queue-Message request for a toast type. The outer JSON holds the payload as a
        /// string whose inner object uses single quotes, so it needs no escaping.
        /// "onuntitledprogress", "onprogress" and "reboot" each pick their own message id; any
        /// other type, such as "oncompletion", falls through to the default id.
        /// </summary>
        private string BuildRequest(string type)
        {
            string id;
            if (type == "onuntitledprogress")
            {
                id = "046e2e14-f876-4fde-87b9-6021abf33108";
                return "{\"contract\":\"" + ContractName +
                    "\",\"command\":\"" + CommandName +
                    "\",\"payload\":\"{" +
                    "'id':'" + id + "'," +
                    "'associatedApp':'" + AssociatedApp + "'," +
                    "'requestingComponent':'" + RequestingComponent + "'" +
                    "}\"}";
            }

            if (type == "onprogress")
            {
                id = "0B6DFEF5-851A-4BA1-9E98-AEDD1E777820";
                return "{\"contract\":\"" + ContractName +
                    "\",\"command\":\"" + CommandName +
                    "\",\"payload\":\"{" +
                    "'id':'" + id + "'," +
                    "'associatedApp':'" + AssociatedApp + "'," +
                    "'requestingComponent':'" + RequestingComponent + "'" +
                    "}\"}";
            }

            if (type == "reboot")
            {
                id = RebootMessageNotificationID;
                return "{\"contract\":\"" + ContractName +
                    "\",\"command\":\"" + CommandName +
                    "\",\"payload\":\"{" +
                    "'id':'" + id + "'," +
                    "'associatedApp':'" + AssociatedApp + "'," +
                    "'requestingComponent':'" + RequestingComponent + "'" +
                    "}\"}";
            }

            id = "19023D68-8FF8-46E9-A40D-53236CF3AB95";
            return "{\"contract\":\"" + ContractName +
                "\",\"command\":\"" + CommandName +
                "\",\"payload\":\"{" +
                "'id':'" + id + "'," +
                "'associatedApp':'" + AssociatedApp + "'," +
                "'requestingComponent':'" + RequestingComponent + "'" +
                "}\"}";
        }

        /// <summary>
        /// Picks the expiry message by days left. Exactly 1 uses a fixed message; 2 through 15 uses
        /// a message whose _EXPIRY_DAYS_ resource carries the count, so 7 days sends the value 7.
        /// Anything else, such as 20 or int.MinValue, returns an empty string, which
        /// ToastOnExpiredDays treats as nothing to send.
        /// </summary>
        private string BuildExpiredDaysRequest(int remainDays)
        {
            string id;
            if (remainDays == 1)
            {
                id = "57B1E1C1-7BDA-4868-B902-8628ECF7F1A9";
                string messagesTargetValue = "{\"contract\":\"" + ContractName +
                    "\",\"command\":\"" + CommandName +
                    "\",\"payload\":\"{" +
                    "'id':'" + id + "'," +
                    "'associatedApp':'" + AssociatedApp + "'," +
                    "'requestingComponent':'" + RequestingComponent + "'" +
                    "}\"}";
                return messagesTargetValue;
            }
            else if (remainDays > 1 && remainDays <= 15)
            {
                id = "ECD9C584-181C-47C4-9A92-B67CD1878C25";
                // Doubled braces are literal braces in string.Format, so only {0} to {5} are
                // placeholders.
                string messagesTargetValue = string.Format("{{\"contract\":\"{0}\",\"command\":\"{1}\",\"payload\":\"{{" +
                "'id':'{2}'," +
                "'associatedApp':'{3}'," +
                "'requestingComponent':'{4}'," +
                "'resources':[{{'key':'_EXPIRY_DAYS_','value': '{5}'}}]}}\"}}", ContractName, CommandName, id, AssociatedApp, RequestingComponent, remainDays);
                return messagesTargetValue;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each toast method queues its request on a thread-pool task and returns at once; failures
        /// are logged as warnings and never reach the caller.
        /// </summary>
        public void ToastOnReboot()
        {
            Task.Run(() =>
            {
                try
                {
                    string alertMessage = BuildRequest("reboot");

                    // Every toast goes through an RpcClient created with this same identifier.
                    RpcClient client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                    client.MakeRequest(alertMessage);
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Warn("Exception while invoking ToasterOnReboot, " + exception.Message);
                }
            });
        }

        public void ToasterOnUntitledProgress()
        {
            Task.Run(() =>
            {
                try
                {
                    string alertMessage = BuildRequest("onuntitledprogress");

                    RpcClient client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                    client.MakeRequest(alertMessage);
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Warn("Exception while invoking ToasterOnProgress, " + exception.Message);
                }
            });
        }

        public void ToasterOnProgress()
        {
            Task.Run(() =>
            {
                try
                {
                    string alertMessage = BuildRequest("onprogress");

                    RpcClient client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                    client.MakeRequest(alertMessage);
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Warn("Exception while invoking ToasterOnProgress, " + exception.Message);
                }
            });
        }

        /// <summary>
        /// Unlike the progress and reboot toasts, this one logs the RPC reply.
        /// </summary>
        public void ToasterOnCompletion()
        {
            Task.Run(() =>
            {
                try
                {
                    string alertMessage = BuildRequest("oncompletion");

                    RpcClient client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                    string response = client.MakeRequest(alertMessage);
                    LogUtil.Logger.Info(response);
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Warn("Exception while invoking ToasterOnCompletion, " + exception.Message);
                }
            });
        }

        /// <summary>
        /// The day count is logged before the message is built, and no request is sent when
        /// BuildExpiredDaysRequest returns an empty string.
        /// </summary>
        public void ToastOnExpiredDays(int remainDays)
        {
            Task.Run(() =>
            {
                try
                {
                    LogUtil.Logger.Info(string.Format("Get remain day to expire is:{0}", remainDays));
                    string alertMessage = BuildExpiredDaysRequest(remainDays);
                    if (!string.IsNullOrEmpty(alertMessage))
                    {
                        LogUtil.Logger.Info("Build message request is:" + alertMessage);
                        RpcClient client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                        string response = client.MakeRequest(alertMessage);
                        LogUtil.Logger.Info(response);
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.Logger.Warn("Exception while invoking ToastOnExpiredDays, " + exception.Message);
                }
            });
        }

        /// <summary>
        /// Called only from OnMessageAction, and only after the reboot choice has been confirmed.
        /// </summary>
        private void RebootSystem()
        {
            ExitWindows.RestartSystem();
        }
    }
}
