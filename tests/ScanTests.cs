/*
 * Exercises the scan commands of the Smart.Performance contract against real files that
 * AddinHost.MakeIssues puts in the tune, boost and secure folders. Tests check the JSON answers,
 * the progress responses the host collects, whether issue files remain, what the log records, and
 * how history, last result and summary commands reflect a run. Several tests start a scan on its
 * own task through StartScan and then check what other requests answer while it runs: cancelling,
 * joining the status, and the busy error. One test uses weak references and forced collections to
 * check that failed requests release their progress lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage.SmartPerformanceAddin.ContractHandlers;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.Vantage.SmartPerformanceAddin.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Payload for a plain quick scan, reused by most requests here.
        /// </summary>
        private const string QuickScan = "{\"scantype\":\"QuickScan\"}";

        [Fact]
        public void GetReadinessAnswersReady()
        {
            using (var host = new AddinHost())
            {
                Assert.Equal("{\"state\":true}", host.Request("Get-Readiness").Payload);
            }
        }

        [Fact]
        public void LaunchScanCountsIssuesWithRisingProgressAndKeepsThem()
        {
            using (var host = new AddinHost())
            {
                // Two tune, one boost and three secure files; the result counts below must come
                // back in that order.
                string[] files = AddinHost.MakeIssues(2, 1, 3);
                var progress = new List<Response>();

                Response response = host.Request("Launch-Scan", QuickScan, progress);

                JObject result = JObject.Parse(response.Payload);
                Assert.Equal(new[] { 2, 1, 3 }, new[] { "tune", "boost", "secure" }.Select(c => (int)result["result"][c]));
                Assert.All(files, file => Assert.True(File.Exists(file)));
                // The first progress response is a marker, not a percentage, so the percentages
                // are read from the second response on.
                Assert.Equal("{\"progress\":1}", progress[0].Payload);
                List<int> percentages = progress.Skip(1).Select(p => (int)JObject.Parse(p.Payload)["percentage"]).ToList();
                // Sorted and de-duplicated equal to the original means the percentages strictly
                // rise: 10, 40, 100 passes, 10, 10, 100 fails.
                Assert.Equal(percentages.OrderBy(p => p).Distinct(), percentages);
                Assert.Equal(100, percentages.Last());
                Assert.Contains("Metrics: {\"TaskName\":\"Scan\"", host.Log);
                // The last scan time is expected in UTC and is checked only to the day.
                Assert.Contains("\"lastScanTime\":\"" + DateTime.UtcNow.ToString("yyyy-MM-dd"), host.Request("Get-LastScanTime").Payload);
            }
        }

        [Fact]
        public void FirstLaunchScanFixesTheIssues()
        {
            using (var host = new AddinHost())
            {
                string[] files = AddinHost.MakeIssues(1, 1, 1);

                // With firstScan set, a Launch-Scan is expected to fix what it finds, so the files
                // are gone and the metrics log a ScanAndFix task.
                Response response = host.Request("Launch-Scan", "{\"scantype\":\"QuickScan\",\"firstScan\":true}");

                // No issue is left waiting for a reboot.
                Assert.Contains("\"deleteonreboot\":0", response.Payload);
                Assert.All(files, file => Assert.False(File.Exists(file)));
                Assert.Contains("\"TaskParm\":\"{\\\"name\\\":\\\"ScanAndFix\\\",\\\"firstScan\\\":true}\"", host.Log);
            }
        }

        [Fact]
        public void ScanRequestsWithAPayloadThatIsNoJsonLetTheirProgressGoAndOneWithNoneStillRuns()
        {
            using (var host = new AddinHost())
            {
                // Each bad request runs in a helper of its own, so no local of this method holds
                // its progress list and only the add-in could keep it alive.
                WeakReference scanProgress = RequestFailing(host, "Launch-Scan", "{bad");
                WeakReference scanAndFixProgress = RequestFailing(host, "Launch-ScanAndFix", "{bad");
                // Collect again and again for up to 3 s; a progress task still holding its
                // callback would keep the list reachable.
                SpinWait.SpinUntil(() => { GC.Collect(); GC.WaitForPendingFinalizers(); return !scanProgress.IsAlive && !scanAndFixProgress.IsAlive; }, 3000);
                Assert.False(scanProgress.IsAlive || scanAndFixProgress.IsAlive, "a progress task still runs after the answer");

                // With no payload at all, a scan and fix still runs and answers a result.
                Assert.Contains("\"result\"", host.Request("Launch-ScanAndFix").Payload);
                Assert.Equal(0, host.Request("Get-History", "{\"datefilterType\":\"C\"}").ErrorCode);
            }
        }

        /// <summary>
        /// Kept from inlining so the progress list does not stay reachable from the calling test's
        /// frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference RequestFailing(AddinHost host, string command, string payload)
        {
            var progress = new List<Response>();
            Assert.NotEqual(0, host.Request(command, payload, progress).ErrorCode);
            return new WeakReference(progress);
        }

        [Fact]
        public async Task ALaunchScanWaitsForARunningScanFixSummary()
        {
            using (var host = new AddinHost())
            {
                // A history of 200000 fixed runs makes Get-ScanFixSummary slow enough that the
                // scan below arrives while it still reads.
                string historyFile = Path.Combine(SmartPerformanceContract.SdkAgent._dbPath, "ScanHistory.json");
                // The existing history is kept and written back in finally, so later tests see
                // their own runs.
                string kept = File.Exists(historyFile) ? File.ReadAllText(historyFile) : "[]";
                Directory.CreateDirectory(SmartPerformanceContract.SdkAgent._dbPath);
                File.WriteAllText(historyFile, "[" + string.Join(",", Enumerable.Repeat("{\"Fixed\":true,\"Tune\":1}", 200000)) + "]");
                try
                {
                    Task<Response> summary = Task.Run(() => host.Request("Get-ScanFixSummary"));
                    // Waiting for this log line makes sure the summary has begun before the scan
                    // is sent.
                    Assert.True(host.WaitForLog("Begin to fetch last scan and fix result"));

                    Assert.Contains("\"result\"", host.Request("Launch-Scan", QuickScan).Payload);

                    Assert.Equal(0, (await summary).ErrorCode);
                    // The summary has to end before the scan begins, which shows the scan waited
                    // for it.
                    Assert.True(host.Log.IndexOf("End to fetch last scan fix summary") < host.Log.IndexOf("Begin to scan"));
                }
                finally
                {
                    File.WriteAllText(historyFile, kept);
                }
            }
        }

        [Fact]
        public void ScanAndFixDeletesIssuesAndTheRunShowsInHistoryResultsAndSummaries()
        {
            using (var host = new AddinHost())
            {
                // Local time in whole seconds opens the history range just before this run.
                string from = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                JObject before = JObject.Parse(host.Request("Get-ScanFixSummary").Payload);
                string[] files = AddinHost.MakeIssues(2, 1, 1, 500);

                Response response = host.Request("Launch-ScanAndFix", QuickScan);

                Assert.Equal(0, response.ErrorCode);
                Assert.All(files, file => Assert.False(File.Exists(file)));
                Assert.Equal(response.Payload, host.Request("Get-LastScanResult", QuickScan).Payload);
                JObject history = JObject.Parse(host.Request("Get-History", "{\"datefilterType\":\"C\",\"fromdate\":\"" + from + "\",\"todate\":\"" + DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss") + "\"}").Payload);
                Assert.Equal(2, (int)history["Tunecount"]);
                // Two tune files of 500 bytes give 1000.
                Assert.Equal(1000, (long)history["Tunesize"]);
                Assert.Equal(1, (int)history["Secure"]);
                // The range holds a single run, which fixed all four files.
                Assert.Equal(4, (int)history["last_scan_results"].Single()["fixcount"]);
                JObject last = JObject.Parse(host.Request("Get-LastScanFixResult").Payload);
                Assert.Equal(2, (int)last["Tunecount"]);
                JObject all = JObject.Parse(host.Request("Get-ScanFixSummary").Payload);
                // The summary counts every run, so comparing with the value read before isolates
                // this run's one boost file.
                Assert.Equal((int)before["Boostcount"] + 1, (int)all["Boostcount"]);
            }
        }

        [Fact]
        public void GetHistoryLeavesOutRunsOutsideTheRange()
        {
            using (var host = new AddinHost())
            {
                AddinHost.MakeIssues(1, 0, 0);
                host.Request("Launch-ScanAndFix", QuickScan);

                // Dates in the compact yyyyMMddHHmmss form from the year 2000 match no run, so
                // totals are zero, the recent scan time is empty and no result is listed.
                JObject history = JObject.Parse(host.Request("Get-History", "{\"datefilterType\":\"C\",\"fromdate\":\"20000101000000\",\"todate\":\"20000201000000\"}").Payload);

                Assert.Equal(0, (int)history["Tunecount"]);
                Assert.Equal(string.Empty, (string)history["recentscantime"]);
                Assert.Empty(history["last_scan_results"]);
            }
        }

        [Fact]
        public async Task CancelScanEndsTheRunningScanWithStateTrue()
        {
            using (var host = new AddinHost())
            {
                string[] files = AddinHost.MakeIssues(3, 0, 0);
                var progress = new List<Response>();
                // StartScan returns only after the first percentage, so the cancel below finds a
                // running scan.
                var scan = host.StartScan("Launch-ScanAndFix", QuickScan, progress);

                Response cancel = host.Request("Cancel-Scan");

                Assert.Equal("{\"state\":true}", cancel.Payload);
                Assert.Equal("{\"state\":true}", (await scan).Payload);
                // At least one issue file is still there, so the fix did not run to the end.
                Assert.Contains(files, File.Exists);
                // With no scan left, a second cancel answers false.
                Assert.Equal("{\"state\":false}", host.Request("Cancel-Scan").Payload);
            }
        }

        [Fact]
        public async Task ScanningStatusIsIdleOrJoinsTheRunningScan()
        {
            using (var host = new AddinHost())
            {
                Assert.Contains("Idle", host.Request("Get-ScanningStatus").Payload);
                AddinHost.MakeIssues(0, 2, 0);
                var scan = host.StartScan("Launch-Scan", QuickScan, new List<Response>());
                var progress = new List<Response>();

                // Asked while a scan runs, the status request is expected to join it: it answers
                // that scan's result and gets its own progress up to 100.
                Response status = host.Request("Get-ScheduleScanStatus", null, progress);

                Assert.Equal((await scan).Payload, status.Payload);
                Assert.Equal(2, (int)JObject.Parse(status.Payload)["result"]["boost"]);
                Assert.Contains(progress, p => p.Payload == "{\"percentage\":100}");
            }
        }

        [Fact]
        public async Task WhileAScanRunsOtherScansAndReadsAnswerAnError()
        {
            using (var host = new AddinHost())
            {
                AddinHost.MakeIssues(1, 1, 1);
                var scan = host.StartScan("Launch-Scan", QuickScan, new List<Response>());

                Task<Response> second = Task.Run(() => host.Request("Launch-Scan", QuickScan));
                // The second launch has to answer within 5 s instead of waiting for the first
                // scan; WhenAny returning it shows it finished.
                Assert.Same(second, await Task.WhenAny(second, Task.Delay(5000)));
                Response lastResult = host.Request("Get-LastScanResult", QuickScan);
                Response history = host.Request("Get-History", "{\"datefilterType\":\"C\"}");

                Assert.NotEqual(0, (await second).ErrorCode);
                // Reads made during a scan answer this busy description.
                Assert.Equal("A scan is already running", lastResult.ErrorDesc);
                Assert.Equal("A scan is already running", history.ErrorDesc);
                Assert.Contains("\"result\"", (await scan).Payload);
            }
        }
    }
}
