// Stand-in for the SmartCare SDK (not available here): a small working engine, not the real optimiser.
// The "issues" are the files in the tune, boost and secure sub-folders of the folder that the environment
// variable SMARTCARE_SCAN_FOLDER names; a scan counts them, a scan-and-fix also deletes them. Every finished
// run is kept in ScanHistory.json under dbPath, and the history, last result and fix summary answer from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmartCareSDK
{
    public class SysFunctions
    {
        private const int Steps = 10;
        private const int StepPauseMilliseconds = 150;
        private static readonly string[] Categories = { "tune", "boost", "secure" };

        private readonly string dbPath;
        private readonly object runLock = new object();
        private readonly ManualResetEventSlim idle = new ManualResetEventSlim(true);
        private volatile bool cancelRequested;

        public SysFunctions(string dbPath, string logPath)
        {
            this.dbPath = dbPath;
        }

        public event Action<string> Progress;

        private string HistoryFile => Path.Combine(dbPath, "ScanHistory.json");

        public string GetReadiness()
        {
            bool ready;
            try
            {
                Directory.CreateDirectory(dbPath);
                string probe = Path.Combine(dbPath, "readiness.probe");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                ready = true;
            }
            catch (Exception)
            {
                ready = false;
            }

            return State(ready);
        }

        public string Scan(string type) => Run(type, false);

        public string ScanandFix(string type) => Run(type, true);

        /// <summary>
        /// Stops the running scan and waits for it to end; state true when a scan was running.
        /// </summary>
        public string Cancel()
        {
            bool running = !idle.IsSet;
            if (running)
            {
                cancelRequested = true;
                idle.Wait();
            }

            return State(running);
        }

        public string getHistory(string datefilterType, string fromDate, string toDate)
        {
            DateTime from = ParseDate(fromDate, DateTime.MinValue);
            DateTime to = ParseDate(toDate, DateTime.MaxValue);
            List<ScanRun> runs = LoadRuns().Where(run => run.Time >= from && run.Time <= to).OrderByDescending(run => run.Time).ToList();
            JObject answer = FixedTotals(runs);
            answer["recentscantime"] = runs.Count > 0 ? runs[0].Time.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty;
            answer["last_scan_results"] = new JArray(runs.Select(run => new JObject
            {
                ["scanruntime"] = run.Time.ToString("yyyy-MM-dd HH:mm:ss"),
                ["type"] = run.ScanType,
                ["fixcount"] = run.Fixed ? run.Tune + run.Boost + run.Secure : 0,
                ["status"] = run.Fixed ? "Fixed" : "Scanned",
                ["Tune"] = run.Tune,
                ["Boost"] = run.Boost,
                ["Secure"] = run.Secure,
            }));
            return answer.ToString(Formatting.None);
        }

        public string getlastscanresult(string scanType)
        {
            ScanRun last = LoadRuns().Where(run => run.ScanType == scanType).OrderByDescending(run => run.Time).FirstOrDefault();
            return last?.Answer ?? "{}";
        }

        /// <summary>
        /// What was fixed: over all runs, or by the newest scan-and-fix only.
        /// </summary>
        public string GetScanFixSummary(bool isLastScanFix)
        {
            IEnumerable<ScanRun> fixedRuns = LoadRuns().Where(run => run.Fixed).OrderByDescending(run => run.Time);
            return FixedTotals(isLastScanFix ? fixedRuns.Take(1) : fixedRuns).ToString(Formatting.None);
        }

        private string Run(string type, bool fix)
        {
            lock (runLock)
            {
                idle.Reset();
                cancelRequested = false;
                try
                {
                    List<(string Category, FileInfo File)> issues = Categories
                        .SelectMany(category => FindFiles(category).Select(file => (category, file)))
                        .ToList();
                    var run = new ScanRun { Time = DateTime.Now, ScanType = type, Fixed = fix };
                    int done = 0;
                    bool deleteOnReboot = false;
                    for (int step = 1; step <= Steps; step++)
                    {
                        if (cancelRequested)
                        {
                            return State(true);
                        }

                        for (; done < issues.Count * step / Steps; done++)
                        {
                            Count(run, issues[done].Category, issues[done].File.Length);
                            deleteOnReboot |= fix && !TryDelete(issues[done].File);
                        }

                        Thread.Sleep(StepPauseMilliseconds);
                        Progress?.Invoke("{\"percentage\":" + (step * 100 / Steps) + "}");
                    }

                    var answer = new JObject
                    {
                        ["status"] = new JObject { ["final"] = fix ? "fixed" : "scanned" },
                        ["result"] = new JObject { ["tune"] = run.Tune, ["boost"] = run.Boost, ["secure"] = run.Secure },
                        ["rating"] = fix ? 100 : Math.Max(0, 100 - issues.Count),
                        ["percentage"] = 100,
                    };
                    if (fix)
                    {
                        answer["deleteonreboot"] = deleteOnReboot ? 1 : 0;
                    }

                    run.Answer = answer.ToString(Formatting.None);
                    SaveRun(run);
                    return run.Answer;
                }
                finally
                {
                    idle.Set();
                }
            }
        }

        private static IEnumerable<FileInfo> FindFiles(string category)
        {
            string root = Environment.GetEnvironmentVariable("SMARTCARE_SCAN_FOLDER");
            var folder = new DirectoryInfo(Path.Combine(root ?? string.Empty, category));
            return string.IsNullOrEmpty(root) || !folder.Exists ? Enumerable.Empty<FileInfo>() : folder.GetFiles();
        }

        private static void Count(ScanRun run, string category, long size)
        {
            switch (category)
            {
                case "tune":
                    run.Tune++;
                    run.TuneSize += size;
                    break;
                case "boost":
                    run.Boost++;
                    run.BoostSize += size;
                    break;
                default:
                    run.Secure++;
                    break;
            }
        }

        private static bool TryDelete(FileInfo file)
        {
            try
            {
                file.Delete();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static JObject FixedTotals(IEnumerable<ScanRun> runs)
        {
            List<ScanRun> fixedRuns = runs.Where(run => run.Fixed).ToList();
            return new JObject
            {
                ["Tunecount"] = fixedRuns.Sum(run => run.Tune),
                ["Tunesize"] = fixedRuns.Sum(run => run.TuneSize),
                ["Boostcount"] = fixedRuns.Sum(run => run.Boost),
                ["Boostsize"] = fixedRuns.Sum(run => run.BoostSize),
                ["Secure"] = fixedRuns.Sum(run => run.Secure),
            };
        }

        private static string State(bool state) => "{\"state\":" + (state ? "true" : "false") + "}";

        private static DateTime ParseDate(string text, DateTime fallback)
        {
            if (string.IsNullOrEmpty(text))
            {
                return fallback;
            }

            string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyyMMddHHmmss" };
            return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                ? date
                : DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        private List<ScanRun> LoadRuns()
        {
            return File.Exists(HistoryFile)
                ? JsonConvert.DeserializeObject<List<ScanRun>>(File.ReadAllText(HistoryFile)) ?? new List<ScanRun>()
                : new List<ScanRun>();
        }

        private void SaveRun(ScanRun run)
        {
            List<ScanRun> runs = LoadRuns();
            runs.Add(run);
            Directory.CreateDirectory(dbPath);
            File.WriteAllText(HistoryFile, JsonConvert.SerializeObject(runs, Formatting.Indented));
        }
    }
}
