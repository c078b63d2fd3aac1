/*
 * Drives the add-in's monthly report through scheduler events and direct calls to
 * MonthlyReportAgent, and checks the outcome in user settings, scheduler next run times and the
 * captured log. Each test opens an AddinHost, which redirects standard error so the log can be
 * read, and seeds the report settings first, because the add-in reads them to choose between
 * reporting, delaying and skipping. Scans launched through the host give the report the scan
 * history it needs.
 */
using System;
using System.Threading;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Xunit;

namespace Evritra.Vantage.SmartPerformanceAddin.Tests
{
    public class MonthlyReportTests
    {
        /// <summary>
        /// Setting keys shared with the add-in; the tests write them to set up the report state and
        /// read them back to observe it.
        /// </summary>
        private const string LastReportTime = "SmartPerformance.LastMonthlyReportTime";
        private const string DelayedTimes = "SmartPerformance.MonthlyReportDelayedTimes";
        /// <summary>
        /// Scheduler task the add-in creates when it postpones a report; GetNextRunTime on this
        /// name shows whether a delay is pending.
        /// </summary>
        private const string DelayedTask = "Evritra.Vantage.SmartPerformance.DelayedMonthlyReport";

        [Fact]
        public void MonthlyReportOnADayWithAScanIsDelayedTwiceThenDropped()
        {
            using (var host = new AddinHost())
            {
                // Empty values clear any report time or delay count left by earlier tests, so the
                // delay count below starts from nothing.
                AddinSetting.CurrentUser.Write(LastReportTime, string.Empty);
                AddinSetting.CurrentUser.Write(DelayedTimes, string.Empty);
                AddinHost.MakeIssues(1, 0, 0);
                // A scan today makes this a day with a scan, which per the test's name is what
                // leads to a delay instead of a report.
                host.Request("Launch-Scan", "{\"scantype\":\"QuickScan\"}");

                host.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "Evritra.Vantage.SmartPerformance.MonthlyReport" });
                Assert.Equal("1", AddinSetting.CurrentUser.Read(DelayedTimes));
                // Expected delay is two days, or one when today is Sunday: on a Friday the 10th
                // the delayed task runs on the 12th, on a Sunday the 12th it runs on the 13th.
                // Only the day of month is compared.
                int delayedDay = DateTime.Today.AddDays(DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? 1 : 2).Day;
                Assert.Equal(delayedDay, EventHelper.GetNextRunTime(DelayedTask).Value.Day);

                host.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = DelayedTask });
                Assert.Equal("2", AddinSetting.CurrentUser.Read(DelayedTimes));

                // The third firing resets the count to 0 and removes the delayed task, so
                // GetNextRunTime throws; no RPC line in the log means nothing was sent.
                host.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = DelayedTask });
                Assert.Equal("0", AddinSetting.CurrentUser.Read(DelayedTimes));
                Assert.Throws<InvalidOperationException>(() => EventHelper.GetNextRunTime(DelayedTask));
                Assert.DoesNotContain("RpcClient request", host.Log);
            }
        }

        [Fact]
        public void MonthlyReportNeedsAScanSinceTheLastReport()
        {
            using (var host = new AddinHost())
            {
                AddinHost.MakeIssues(1, 0, 0);
                host.Request("Launch-Scan", "{\"scantype\":\"QuickScan\"}");
                // A last report time one second ahead of now, followed by the 1.1 s sleep, puts
                // the report after the scan just made, so no scan lies between that report and the
                // event.
                AddinSetting.CurrentUser.Write(LastReportTime, DateTime.Now.AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss"));
                AddinSetting.CurrentUser.Write(DelayedTimes, "0");
                Thread.Sleep(1100);

                host.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "Evritra.Vantage.SmartPerformance.MonthlyReport" });

                Assert.Contains("Not scan from last report.", host.Log);
                // The count stays 0: a missing scan skips the report instead of postponing it.
                Assert.Equal("0", AddinSetting.CurrentUser.Read(DelayedTimes));
            }
        }

        [Fact]
        public void MonthlyReportDataCountsWhatWasFixedSinceTheLastReportAndIsToasted()
        {
            using (var host = new AddinHost())
            {
                AddinSetting.CurrentUser.Write(LastReportTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // The stored time has whole seconds only, so this pause puts the scan and fix
                // below strictly after it.
                Thread.Sleep(1100);
                // Two tune files of 768 * 1024 bytes give TuneSize 1536 * 1024, logged as 1.5 MB;
                // the single boost file gives 768 KB.
                AddinHost.MakeIssues(2, 1, 1, 768 * 1024);
                host.Request("Launch-ScanAndFix", "{\"scantype\":\"QuickScan\"}");

                MonthlyReportData data = MonthlyReportAgent.GetMonthlyReportData();
                MonthlyReportAgent.ShowMonthlyReport(data);

                Assert.Equal(new ulong[] { 2, 1536 * 1024, 1, 768 * 1024, 1 }, new[] { (ulong)data.TuneCount, data.TuneSize, (ulong)data.BoostCount, data.BoostSize, (ulong)data.SecureCount });
                // The toast is sent from a background task, so the test waits for its response
                // line before checking the logged content.
                Assert.True(host.WaitForLog("Get message response"));
                Assert.Contains("dca48e5e111a46abaec5302918116a6f", host.Log);
                Assert.Contains("1.5 MB", host.Log);
                Assert.Contains("768 KB", host.Log);
            }
        }

        [Fact]
        public void MonthlyReportWithNothingFixedIsNotShown()
        {
            using (var host = new AddinHost())
            {
                // A count with every size left at zero is expected to be logged as all zero and
                // not shown.
                MonthlyReportAgent.ShowMonthlyReport(new MonthlyReportData { TuneCount = 3 });

                Assert.Contains("all zero. Not show.", host.Log);
                // The pause leaves time for a late background send to appear before asserting that
                // none was logged.
                Thread.Sleep(200);
                Assert.DoesNotContain("RpcClient request", host.Log);
            }
        }
    }
}
