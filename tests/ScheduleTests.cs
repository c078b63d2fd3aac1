/*
 * Tests the add-in's scheduling: the tasks created when it starts, the ScheduleScan,
 * Unregister-ScheduleScan and Get-NextScanRunTime commands, and what scheduler events for the
 * scheduled scan and scan-and-fix tasks do. Next run times are read both through
 * EventHelper.GetNextRunTime and through Get-NextScanRunTime, whose answer is parsed with
 * Scantime. The Schedule and NextRunTime helpers build request payloads from a scan type and raw
 * JSON field text.
 */
using System;
using System.IO;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.Vantage.SmartPerformanceAddin.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// Used both as the scan type in requests and as the scheduler task name.
        /// </summary>
        private const string SScan = "Evritra.Vantage.SmartPerformance.SScan";

        [Fact]
        public void StartRegistersTheCustomEventAndCreatesMissingTasksOnce()
        {
            // Without a schedules file the first host creates the tasks; the second host then
            // finds them and must not log creating them again.
            File.Delete(VantageConfigUtil.ConfigurationRoot + "Schedules.json");
            using (var host = new AddinHost())
            {
                Assert.Contains("Registered custom event EvritraSmartPerformanceAddin_MessagingNotification", host.Log);
                Assert.NotNull(EventHelper.GetNextRunTime("Evritra.Vantage.SmartPerformance.MonthlyReport"));
                Assert.NotNull(EventHelper.GetNextRunTime("SmartPerformance.ExpireReminder"));
            }

            using (var host = new AddinHost())
            {
                Assert.DoesNotContain("Create monthly report task", host.Log);
                Assert.DoesNotContain("Create expire reminder task", host.Log);
            }
        }

        [Fact]
        public void ScheduleScanRegistersOnlyTheScheduledScanTypes()
        {
            using (var host = new AddinHost())
            {
                Assert.Contains("true", Schedule(host, SScan, "\"frequency\":\"everyday\",\"time\":\"2026-01-01T06:15:00\""));
                Assert.NotNull(NextRunTime(host, SScan));

                // QuickScan is not a scheduled scan type: the request answers false and registers
                // no task, so GetNextRunTime throws.
                Assert.Contains("false", Schedule(host, "QuickScan", "\"frequency\":\"everyday\",\"time\":\"2026-01-01T06:15:00\""));
                Assert.Throws<InvalidOperationException>(() => EventHelper.GetNextRunTime("QuickScan"));
            }
        }

        [Fact]
        public void NextScanRunTimeFollowsTheFrequency()
        {
            using (var host = new AddinHost())
            {
                DateTime now = DateTime.Now;
                // Daily at 06:15 runs today if that time is still ahead, else tomorrow: at 09:00
                // the next run is tomorrow at 06:15.
                DateTime daily = now.Date.AddHours(6).AddMinutes(15);
                Schedule(host, SScan, "\"frequency\":\"everyday\",\"time\":\"2026-01-01T06:15:00\"");
                Assert.Equal(daily > now ? daily : daily.AddDays(1), NextRunTime(host, SScan));

                // Three days ahead at 20:00 is always in the future; its weekday and day of month
                // make the weekly and monthly schedules land on that same instant.
                DateTime inThreeDays = now.Date.AddDays(3).AddHours(20);
                Schedule(host, SScan, "\"frequency\":\"onceaweek\",\"day\":\"" + inThreeDays.DayOfWeek + "\",\"time\":\"2026-01-04T20:00:00\"");
                Assert.Equal(inThreeDays, NextRunTime(host, SScan));

                Schedule(host, SScan, "\"frequency\":\"onceamonth\",\"date\":[" + inThreeDays.Day + "],\"time\":\"2026-01-01T20:00:00\"");
                Assert.Equal(inThreeDays, NextRunTime(host, SScan));

                // The every-other-week anchor comes from the time field; the next run must lie
                // within 14 days of now and a whole number of two-week periods after the anchor.
                DateTime start = new DateTime(2026, 1, 4, 10, 0, 0);
                Schedule(host, SScan, "\"frequency\":\"everyotherweek\",\"day\":\"Sunday\",\"time\":\"2026-01-04T10:00:00\"");
                DateTime next = NextRunTime(host, SScan).Value;
                Assert.InRange(next, now, now.AddDays(14));
                Assert.Equal(0, (next - start).TotalDays % 14);
            }
        }

        [Fact]
        public void UnregisteredScheduleScanHasNoNextRunTime()
        {
            using (var host = new AddinHost())
            {
                Schedule(host, SScan, "\"frequency\":\"everyday\",\"time\":\"2026-01-01T06:15:00\"");

                Assert.Contains("true", host.Request("Unregister-ScheduleScan", "{\"scantype\":\"" + SScan + "\"}").Payload);

                // Once unregistered, asking for the next run time is an error.
                Assert.NotEqual(0, host.Request("Get-NextScanRunTime", "{\"scantype\":\"" + SScan + "\"}").ErrorCode);
            }
        }

        [Fact]
        public void ScheduledScanToastsScansAndRecordsMetrics()
        {
            using (var host = new AddinHost())
            {
                string[] files = AddinHost.MakeIssues(1, 2, 0);

                host.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = SScan });

                // Both toasts come from background work, so each id is waited for in the log.
                Assert.True(host.WaitForLog("'id':'046e2e14-f876-4fde-87b9-6021abf33108'"));
                Assert.True(host.WaitForLog("'id':'19023D68-8FF8-46E9-A40D-53236CF3AB95'"));
                Assert.Contains("Metrics: {\"TaskName\":\"ScheduleScan\",\"TaskCount\":\"0\",\"TaskParm\":\"ScheduleScan\",\"TaskResult\":\"Success\"", host.Log);
                // The SS scan type reads the scheduled scan's own result: two boost issues found,
                // and the files remain because this scan does not fix.
                Assert.Equal(2, (int)JObject.Parse(host.Request("Get-LastScanResult", "{\"scantype\":\"SS\"}").Payload)["result"]["boost"]);
                Assert.All(files, file => Assert.True(File.Exists(file)));
            }
        }

        [Fact]
        public void ScheduledScanAndFixStaysBehindTheSubscriptionCheck()
        {
            using (var host = new AddinHost())
            {
                string[] files = AddinHost.MakeIssues(1, 1, 1);

                // The scan-and-fix task is expected to stop at the subscription check, which fails
                // here, so nothing is requested, no scan begins and every file remains.
                host.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "Evritra.Vantage.SmartPerformance.SScanAndFix" });

                Assert.Contains("Exception while checking subscription status", host.Log);
                Assert.DoesNotContain("RpcClient request", host.Log);
                Assert.DoesNotContain("Begin to scan", host.Log);
                Assert.All(files, file => Assert.True(File.Exists(file)));
            }
        }

        private static string Schedule(AddinHost host, string scanType, string fields)
        {
            // Builds the payload from the scan type and the caller's field text and returns the
            // raw answer payload.
            return host.Request("ScheduleScan", "{\"scantype\":\"" + scanType + "\"," + fields + "}").Payload;
        }

        private static DateTime? NextRunTime(AddinHost host, string scanType)
        {
            // Reads the next run time from the Get-NextScanRunTime answer parsed as Scantime.
            return Scantime.FromJson(host.Request("Get-NextScanRunTime", "{\"scantype\":\"" + scanType + "\"}").Payload).NextRunTime;
        }
    }
}
