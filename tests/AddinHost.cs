using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities.Contract;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evritra.Vantage.SmartPerformanceAddin.Tests
{
    /// <summary>
    /// Does the Vantage service's part for the tests: loads the add-in through its MEF export, passes it requests,
    /// and reads the add-in log. Every test run has a configuration root and a scan folder of its own.
    /// </summary>
    internal sealed class AddinHost : IDisposable
    {
        /// <summary>
        /// The folder is per process, so two test runs at once do not share configuration or scan
        /// files. Inside one process, tests run one at a time and reuse it.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "SmartPerformanceTests-" + Environment.ProcessId);
        private static readonly string ScanFolder = Path.Combine(Root, "scan");
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter synchronizedLog;
        private readonly TextWriter standardError = Console.Error;

        public AddinHost()
        {
            // The add-in's log goes to standard error, and its background tasks write from other
            // threads. The synchronized wrapper serialises those writes, and Log locks on the same
            // object.
            synchronizedLog = TextWriter.Synchronized(log);
            Console.SetError(synchronizedLog);
            // Only the add-in's own assembly is cataloged. GetExportedValue throws unless exactly
            // one IAddin export is found.
            using (var catalog = new DirectoryCatalog(AppContext.BaseDirectory, "Evritra.Vantage.SmartPerformanceAddin.dll"))
            using (var container = new CompositionContainer(catalog))
            {
                Addin = container.GetExportedValue<IAddin>();
            }
        }

        public IAddin Addin { get; }

        /// <summary>
        /// The log so far, read under the synchronized writer's lock, which its writes hold, so no write is read halfway.
        /// </summary>
        public string Log
        {
            get
            {
                lock (synchronizedLog)
                {
                    return log.ToString();
                }
            }
        }

        /// <summary>
        /// A module initializer runs before any test code in this assembly. The add-in therefore
        /// sees these variables on its first read.
        /// </summary>
        [ModuleInitializer]
        internal static void SetUp()
        {
            Environment.SetEnvironmentVariable("VANTAGE_CONFIG_ROOT", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("SMARTCARE_SCAN_FOLDER", ScanFolder);
            // Tests block on Task.Run while the add-in starts its own tasks. A higher minimum
            // keeps them from waiting on thread pool growth.
            ThreadPool.SetMinThreads(32, 32);
        }

        /// <summary>
        /// Empties the scan folder, then puts the given numbers of files of the given size in tune, boost and secure.
        /// </summary>
        public static string[] MakeIssues(int tune, int boost, int secure, int size = 1000)
        {
            var files = new List<string>();
            foreach (var (category, count) in new[] { ("tune", tune), ("boost", boost), ("secure", secure) })
            {
                string folder = Path.Combine(ScanFolder, category);
                // Earlier runs leave files behind. Deleting the folder first makes each category
                // hold exactly the given count.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                Directory.CreateDirectory(folder);
                for (int i = 0; i < count; i++)
                {
                    files.Add(Path.Combine(folder, "issue" + i));
                    // Each file is the given number of zero bytes, so a category's total size is
                    // count × size.
                    File.WriteAllBytes(files[files.Count - 1], new byte[size]);
                }
            }

            return files.ToArray();
        }

        public Response Request(string command, string payload = null, List<Response> progress = null, string contract = "Smart.Performance")
        {
            var request = new Request { Contract = contract, Command = command, Payload = payload };
            return Addin.HandleRequest(request, response =>
            {
                if (progress != null)
                {
                    // The callback can arrive on another thread. StartScan reads the list under
                    // the same lock.
                    lock (progress)
                    {
                        progress.Add(response);
                    }
                }
            });
        }

        /// <summary>
        /// Starts a scan request on a task of its own and returns once the scan reports its first percentage.
        /// </summary>
        public Task<Response> StartScan(string command, string payload, List<Response> progress)
        {
            Task<Response> scan = Task.Run(() => Request(command, payload, progress));
            // If no percentage shows within 5 s, the scan task is returned anyway.
            SpinWait.SpinUntil(() => { lock (progress) { return progress.Exists(p => p.Payload.Contains("percentage")); } }, 5000);
            return scan;
        }

        /// <summary>
        /// Waits for a line holding the text to show in the log, which the add-in's background tasks may write late.
        /// </summary>
        public bool WaitForLog(string text, int milliseconds = 5000)
        {
            // This polls every 50 ms. The last check after the loop still counts a line written
            // right at the deadline.
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (!Log.Contains(text) && DateTime.Now < deadline)
            {
                Thread.Sleep(50);
            }

            return Log.Contains(text);
        }

        public void Dispose()
        {
            // Only the console is restored. The captured log stays readable after Dispose.
            Console.SetError(standardError);
        }
    }
}
