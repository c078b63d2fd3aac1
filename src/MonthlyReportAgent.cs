/*
 * Decides, each time a monthly or delayed schedule task fires, whether to push a monthly
 * performance summary as a queued message, postpone it, or skip it. OnMonthlyReportTask finds the
 * most recent scan in history and compares it with the stored last-report time. It then checks
 * scan activity, today's scans and the weekday. Postponing re-registers a separate delayed task
 * for a later day of the month, and a per-user counter limits how many times in a row that can
 * happen. Showing a report first has GetMonthlyReportData record the report time and total the
 * history since the previous report; ShowMonthlyReport then sends the message over RPC on a
 * background task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Evritra.Vantage.RpcClient;
using Evritra.Vantage.SmartPerformanceAddin.ContractHandlers;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartCareSDK;

namespace Evritra.Vantage.SmartPerformanceAddin
{
    using RpcClient = Evritra.Vantage.RpcClient.RpcClient;

    public class MonthlyReportAgent
    {
        /// <summary>
        /// Per-user setting holding when report data was last collected, as a "yyyy-MM-dd HH:mm:ss"
        /// string. GetMonthlyReportData writes it and GetLastReportTime reads it back clamped.
        /// </summary>
        private static string LastMonthlyReportTimeName = "SmartPerformance.LastMonthlyReportTime";
        /// <summary>
        /// Per-user setting counting postponements in a row as a decimal string. Empty, 0 or 1
        /// allow another postponement, a larger number ends the round without a report, and a shown
        /// report writes 0.
        /// </summary>
        private static string MonthlyReportDelayedTimesName = "SmartPerformance.MonthlyReportDelayedTimes";
        private static string MonthlyReportTaskName = @"Evritra.Vantage.SmartPerformance.MonthlyReport";
        /// <summary>
        /// DelayMonthlyReportByDays unregisters this task before registering it again, so one
        /// delayed schedule is kept under this name.
        /// </summary>
        private static string DelayedMonthlyReportTaskName = @"Evritra.Vantage.SmartPerformance.DelayedMonthlyReport";

        /// <summary>
        /// The taskName argument is only logged; the decision rests on history, settings, scan
        /// state and the weekday. Trace: a scan ran today, the counter reads "1" and today is
        /// Wednesday, so the counter becomes 2 and the delayed task moves to Friday. If a scan is
        /// again running on Friday, the counter 2 takes the else branch and is reset to 0, and the
        /// delayed task is removed.
        /// </summary>
        public static void OnMonthlyReportTask(string taskName)
        {
            LogUtil.Logger.Info("Monthly report task triggered by " + taskName);

            // 是否扫描过,没有扫描就不显示
            var hasScanned = false;
            // The lookup window runs from exactly one month before now up to now. An empty result
            // means history gave no payload or no recentscantime value.
            var lastScan = GetLastScanTimeInHistory(DateTime.Now.AddMonths(-1).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            hasScanned = HasScannedFromLastReport(lastScan);

            // Without a scan since the last report nothing is written, so the counter and any
            // delayed task stay as they are.
            if (!hasScanned)
            {
                LogUtil.Logger.Info("Not scan from last report.");
                return;
            }

            // 是否立即显示
            var isNow = false;
            // 是否正在扫描或者今天扫描过
            if (IsScanning() || HasScannedToday(lastScan))
            {
                LogUtil.Logger.Info("Scanning now or have been scanned today.");
                var delayedTimes = AddinSetting.CurrentUser.Read(MonthlyReportDelayedTimesName);
                LogUtil.Logger.Info("Get monthly report delayed times:" + delayedTimes);
                // An empty counter is set straight to 1. From empty or from 0 the counter climbs
                // the same way, so two postponements are allowed and the third request resets it.
                if (string.IsNullOrEmpty(delayedTimes))
                {
                    LogUtil.Logger.Info("Never delayed, delayed 2 days");
                    AddinSetting.CurrentUser.Write(MonthlyReportDelayedTimesName, "1");
                    isNow = true;
                }
                else
                {
                    int delayed;
                    // A counter that does not parse as an int leaves isNow false and writes
                    // nothing, so this firing neither postpones nor shows a report.
                    if (int.TryParse(delayedTimes, out delayed))
                    {
                        if (delayed == 0 || delayed == 1)
                        {
                            LogUtil.Logger.Info("Never delayed or delayed once, delayed 2 days");
                            delayed += 1;
                            AddinSetting.CurrentUser.Write(MonthlyReportDelayedTimesName, delayed.ToString());
                            isNow = true;
                        }
                        else
                        {
                            LogUtil.Logger.Info("Have delayed twice!");
                            // The day-1 task stays registered, so the counter starts over on its
                            // next run.
                            AddinSetting.CurrentUser.Write(MonthlyReportDelayedTimesName, "0");
                            RemoveDelayedMonthlyReportTask();
                        }
                    }
                }

                if (isNow)
                {
                    // The delay is 1 day on Sunday and 2 otherwise, so Sunday and Saturday both
                    // land on Monday. Friday lands on Sunday, where a firing with no scan activity
                    // takes the non-workday branch and moves on to Monday.
                    DelayMonthlyReportByDays(IsSunday(DateTime.Today) ? 1 : 2);    
                }
                    
            }
            else
            {
                // 不是工作日就推到后一天
                if (!IsWorkday(DateTime.Today))
                {
                    // The counter is untouched here. On a workday, collecting the data also stamps
                    // the last-report time, and the delayed task and counter are cleared even when
                    // ShowMonthlyReport skips an empty month.
                    LogUtil.Logger.Info("Not workday, delayed 1 days");
                    DelayMonthlyReportByDays(1);
                }
                else
                {
                    // 推送月度报告
                    ShowMonthlyReport(GetMonthlyReportData());
                    // 移除延迟任务
                    RemoveDelayedMonthlyReportTask();
                    // 推送成功后，把 delayed 标志设置为 0
                    AddinSetting.CurrentUser.Write(MonthlyReportDelayedTimesName, "0");
                }
            }
        }

        /// <summary>
        /// 判断是否创建了月度报告的定时任务
        /// </summary>
        /// <returns></returns>
        public static bool IsMonthlyReportTaskExists()
        {
            // Existence is inferred only from GetNextRunTime returning without an exception. Its
            // return value is ignored, and any exception gives false.
            var isExists = false;
            try
            {
                EventHelper.GetNextRunTime(MonthlyReportTaskName);
                isExists = true;
            }
            catch 
            {
            }

            return isExists;
        }

        /// <summary>
        /// 创建月度报告的定时任务
        /// 扫描完成的每个月1号
        /// </summary>
        public static void CreateMonthlyReportTask()
        {
            //确保每月1号触发这个任务
            CreateScheduleTask(MonthlyReportTaskName, 1);
        }

        /// <summary>
        /// 创建延迟任务
        /// </summary>
        /// <param name="day"></param>
        public static void CreateDelayedMonthlyReportTask(int day)
        {
            // The trigger is monthly, so the delayed task keeps firing on this day every month
            // until it is unregistered.
            CreateScheduleTask(DelayedMonthlyReportTaskName, day);
        }

        /// <summary>
        /// 创建定时任务，任务名为 taskName
        /// 在每个月的指定日期(day)，09:00-18:00 之间的某个时间触发
        /// </summary>
        /// <param name="taskName"></param>
        /// <param name="day"></param>
        public static void CreateScheduleTask(string taskName, int day)
        {
            // Failures never reach the caller: a non-zero RegisterEvent result is logged as info
            // and an exception is logged as an error.
            try
            {
                var dayOfMonth = new[] { day };
                // The time of day is drawn once at registration from GetRandomNumber, with hour
                // bounds 9 and 18 and minute bounds 0 and 55.
                var h = Random.GetRandomNumber(9, 18);
                var m = Random.GetRandomNumber(0, 55);

                // The start boundary is today at that time; for example, h = 14 and m = 7 give
                // today at 14:07:00 in the sortable "s" format. From there the trigger fires on
                // the given day of each month.
                var firstDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                    h, m, 0);

                var scheduleSubArgs = new Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.ScheduleSubArgs
                {
                    Schedules = new[]
                    {
                        new Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.ScheduleSubscription
                        {
                            TaskName = taskName,
                            Triggers = new[]
                            {
                                Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.ScheduleTrigger.CreateMonthlyTrigger(
                                    dayOfMonth,
                                    firstDateTime.ToString("s"),
                                    "00:00:00",
                                    Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs.MonthsOfYear.AllMonths)
                            }
                        }
                    }
                };

                var result = EventHelper.RegisterEvent(scheduleSubArgs);

                if (result == 0)
                {
                    LogUtil.Logger.Info("Create monthly report task with param\n" +
                                        scheduleSubArgs.ToJson());
                }

                else
                {
                    LogUtil.Logger.Info(string.Format("Create monthly report task fail, {0}", result));
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("got exception when CreateScheduleTask:" + e.Message);
            }
        }

        /// <summary>
        /// 取消延迟任务
        /// </summary>
        public static void RemoveDelayedMonthlyReportTask()
        {
            // Called even when no delayed task is registered; a non-zero result is only logged.
            var result = EventHelper.UnRegisterScheduleEvent(DelayedMonthlyReportTaskName);

            if (result == 0)
            {
                LogUtil.Logger.Info("Remove delayed monthly report task");
            }

            else
            {
                LogUtil.Logger.Info(string.Format("Remove delayed monthly report task fail, {0}", result));
            }
        }
        /// <summary>
        /// 按指定的天数(day)来创建延迟任务
        /// </summary>
        /// <param name="day"></param>
        public static void DelayMonthlyReportByDays(int day)
        {
            // Only the day of month of the target date is kept. For example, two days after the
            // 30th of a 30-day month gives day 2, which the trigger next reaches in the following
            // month.
            var delayedDate = DateTime.Today.AddDays(day);
            LogUtil.Logger.Info(string.Format("Delay monthly report to {0}", delayedDate));
            RemoveDelayedMonthlyReportTask();
            CreateDelayedMonthlyReportTask(delayedDate.Day);
        }

        /// <summary>
        /// 扫描过，返回 true
        /// 否则返回 false
        /// </summary>
        /// <returns></returns>
        public static bool HasScannedFromLastReport(string lastScan)
        {
            // Returns true only when lastScan is non-empty and falls between the clamped
            // last-report time and now, both ends inclusive. A lastScan that DateTime.Parse cannot
            // read throws out of this method.
            var hasScanned = false;

            var lastReport = GetLastReportTime();
            var now = DateTime.Now;
            if (!string.IsNullOrEmpty(lastScan))
            {
                var scanTime = DateTime.Parse(lastScan);
                var lastReportTime = DateTime.Parse(lastReport);
                if (scanTime >= lastReportTime && scanTime <= now)
                {
                    hasScanned = true;    
                }
            }

            LogUtil.Logger.Info(string.Format("Scanned between {0} and {1}:found last scanned time is {2}. {3}", 
                lastReport, now.ToString("yyyy-MM-dd HH:mm:ss"), lastScan, hasScanned));

            return hasScanned;
        }
        /// <summary>
        /// 扫描过，返回 true
        /// 否则返回 false
        /// </summary>
        /// <returns></returns>
        public static bool HasScannedToday(string lastScan)
        {
            // Same test as HasScannedFromLastReport, but the window starts at today's midnight;
            // midnight itself appears only in the log.
            var hasScanned = false;

            var midnight = DateTime.Today;
            if (!string.IsNullOrEmpty(lastScan))
            {
                var scanTime = DateTime.Parse(lastScan);
                LogUtil.Logger.Info(string.Format("Last scan time is {0}", scanTime));
                if (scanTime >= DateTime.Today && scanTime <= DateTime.Now)
                {
                    hasScanned = true;                     
                }
            }

            LogUtil.Logger.Info(string.Format("Scanned between {0} and {1}:found last scanned time is {2}. {3}",
                midnight.ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), lastScan, hasScanned));

            return hasScanned;
        }

        /// <summary>
        /// 判断是否正在扫描
        /// </summary>
        /// <returns></returns>
        public static bool IsScanning()
        {
            // 检查当前是否处于扫描状态。
            var isScanning = SmartPerformanceContract.SdkAgent.IsScaning;
            LogUtil.Logger.Info(string.Format("Is scanning:{0}", isScanning));

            return isScanning;
        }

        /// <summary>
        /// 判断设置的日期是否为工作日
        /// </summary>
        /// <returns></returns>
        public static bool IsWorkday(DateTime date)
        {
            var isWorkday = false;
            // Only Saturday and Sunday count as non-workdays; holidays are not considered.
            isWorkday = !(new[] { DayOfWeek.Sunday, DayOfWeek.Saturday }.Contains(date.DayOfWeek));

            LogUtil.Logger.Info(string.Format("Is workday:{0}", isWorkday));

            return isWorkday;
        }

        public static bool IsSunday(DateTime date)
        {
            var isSunday = false;
            isSunday = new[] { DayOfWeek.Sunday }.Contains(date.DayOfWeek);

            LogUtil.Logger.Info(string.Format("Is Sunday:{0}", isSunday));

            return isSunday;
        }
        /// <summary>
        /// 获取上次月度报告时间
        /// </summary>
        /// <returns></returns>
        public static string GetLastReportTime()
        {
            // The result is clamped to the range from midnight on day 1 of the previous month up
            // to now. A missing setting, an older time, or a time not earlier than now all give
            // that lower bound. For example, on the 10th of a month a report stored three months
            // ago becomes day 1 of last month at 00:00:00.
            var lastMonth = DateTime.Now.AddMonths(-1);
            var minDate = new DateTime(lastMonth.Year, lastMonth.Month, 1, 0, 0, 0);
            var lastReport = AddinSetting.CurrentUser.Read(LastMonthlyReportTimeName);
            if (string.IsNullOrEmpty(lastReport))
            {
                lastReport = minDate.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                LogUtil.Logger.Info("Get last report time from setting is " + lastReport);
                var lastReportTime = DateTime.Parse(lastReport);
                if (lastReportTime < minDate || lastReportTime >= DateTime.Now)
                {
                    lastReportTime = minDate;
                }
                lastReport = lastReportTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            LogUtil.Logger.Info("Get last report time is " + lastReport);
            return lastReport;
        }

        /// <summary>
        /// 获取历史中最近一次扫描时间
        /// </summary>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <returns></returns>
        public static string GetLastScanTimeInHistory(string fromDate, string toDate)
        {
            // DatefilterType "C" is passed on as given. A missing recentscantime key makes the
            // indexer return null and ToString throw, and the catch turns that into an empty
            // result, the same as an absent payload.
            var lastScan = string.Empty;
            var history = new HistoryRequest
            {
                DatefilterType = "C",
                FromDate = fromDate,
                ToDate = toDate
            };
            var respHistory =
                    SmartPerformanceContract.Get_History(history.ToJson(), null);

            if (!string.IsNullOrEmpty(respHistory?.Payload))
            {
                try
                {
                    lastScan = JObject.Parse(respHistory.Payload)["recentscantime"].ToString();
                }
                catch(Exception e)
                {
                    LogUtil.Logger.Error("When try to get recentscantime got exception, " + e.Message);
                }
            }

            return lastScan;
        }
        /// <summary>
        /// 获取月度报告数据
        /// </summary>
        /// <returns></returns>
        public static MonthlyReportData GetMonthlyReportData()
        {
            // Now is stored as the last report time before the query runs. The next window
            // therefore starts here even when the query fails, in which case the freshly
            // constructed data object is returned.
            var ret = new MonthlyReportData();

            // 获取上一次月度报告时间
            var lastReport = GetLastReportTime();
            LogUtil.Logger.Info("Record last report time as " + lastReport);

            // 获取当前时间
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // 记录报告时间
            AddinSetting.CurrentUser.Write(LastMonthlyReportTimeName, now);

            LogUtil.Logger.Info("Get monthly report data from " + lastReport + " to " + now);

            var history = new HistoryRequest
            {
                DatefilterType = "C",
                FromDate = lastReport,
                ToDate = now
            };
            var respHistory =
                    SmartPerformanceContract.Get_History(history.ToJson(), null);

            if (!string.IsNullOrEmpty(respHistory?.Payload))
            {
                try
                {
                    var ht = JObject.Parse(respHistory.Payload);
                    // Keys are matched case-sensitively as written, and "Secure" feeds
                    // SecureCount. A missing key throws inside the try and leaves ret as
                    // constructed above.
                    ret = new MonthlyReportData
                    {
                        TuneCount = ht["Tunecount"].Value<int>(),
                        TuneSize = ht["Tunesize"].Value<ulong>(),
                        BoostCount = ht["Boostcount"].Value<int>(),
                        BoostSize = ht["Boostsize"].Value<ulong>(),
                        SecureCount = ht["Secure"].Value<int>()
                    };
                    LogUtil.Logger.Info("Get monthly report from " + lastReport + " to " + DateTime.Now.ToString("s") + "\n" + ret.ToIntentedJson());
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("When try to get monthly report data got exception, " + e.Message);
                }
            }

            return ret;
        }

        public static void ShowMonthlyReport(MonthlyReportData data)
        {
            // Only the two sizes and SecureCount decide emptiness; TuneCount and BoostCount are
            // not consulted.
            if (data.TuneSize == 0 && data.BoostSize == 0 && data.SecureCount == 0)
            {
                LogUtil.Logger.Info("Got monthly report data but all zero. Not show.");
                return;
            }
            // If no directory can be taken from the assembly location, the message is dropped
            // without a log entry.
            var currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location);
            if (currentPath == null)
            {
                return;
            }
            var imgPath = Path.Combine(currentPath, @"Assets\MonthlyReportMessagePicture.jpeg");
            //拼接资源
            List<Substitution> nameResource = new List<Substitution>();
            // Each Substitution pairs a placeholder key with its text in the request's Resources.
            // Sizes are formatted by Ext.ToPrettySize, and %_NEXTLINE_% carries a newline.
            nameResource.Add(new Substitution() { Key = "%IMAGE_SOURCE_LOCATION%", Value = imgPath });
            nameResource.Add(new Substitution() { Key = "%_TUNESIZE_%", Value = Ext.ToPrettySize(data.TuneSize) });
            nameResource.Add(new Substitution() { Key = "%_BOOSTSIZE_%", Value = Ext.ToPrettySize(data.BoostSize) });
            nameResource.Add(new Substitution() { Key = "%_SECURECOUNT_%", Value = data.SecureCount.ToString() });
            nameResource.Add(new Substitution() { Key = "%_NEXTLINE_%", Value = "\n" });
            MessageQueueRequest msgReq = new MessageQueueRequest()
            {
                Id = "dca48e5e111a46abaec5302918116a6f",
                AssociatedApp = "E046963F.EvritraCompanion_k1h2ywk1493x8",
                RequestingComponent = "Evritra.Vantage.SmartPerformanceAddin",
                Resources = nameResource.ToArray()
            };

            LogUtil.Logger.Info("Build message request:\n" + msgReq.ToIntentedJson());

            Request req = new Request
            {
                Contract = "SystemManagement.Messaging",
                Command = "Queue-Message",
                Payload = msgReq.ToJson()
            };

            // The task is not awaited, so this method returns before the message is queued, and
            // RPC failures are only logged as warnings.
            Task.Run(() =>
            {
                try
                {
                    RpcClient msgRpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                    var ret = msgRpcClient.MakeRequest(req.ToJson(), null, null);
                    LogUtil.Logger.Info("Get message response:\n" + ret.ToIntentedJson());
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("Exception while invoking MonthlyReport toast, " + e.Message);
                }
            });
        }
    }
}
