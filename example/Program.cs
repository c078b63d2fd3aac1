// Example host: does the Vantage service's part for the Smart Performance add-in, and no more.
// It loads the add-in through its MEF export, then reads lines from standard input:
//   <contract> <command> [payload JSON]   a request; each progress and then the answer are printed as JSON
//   schedule <TaskName>                   a scheduler event
//   event <EventName> [event args]        a custom event
// Each line runs on its own task, as the service serves its callers at once.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.Vantage.ExampleHost
{
    public static class Program
    {
        public static void Main()
        {
            // The add-in's Launch-Scan keeps a thread busy for its progress: let the pool start threads at once.
            ThreadPool.SetMinThreads(32, 32);
            using (var catalog = new DirectoryCatalog(AppContext.BaseDirectory, "Evritra.Vantage.SmartPerformanceAddin.dll"))
            using (var container = new CompositionContainer(catalog))
            {
                IAddin addin = container.GetExportedValue<IAddin>();
                Console.WriteLine("Loaded add-in " + addin.Name);

                var served = new List<Task>();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 0)
                    {
                        served.Add(Task.Run(() => Serve(addin, words)));
                    }
                }

                Task.WaitAll(served.ToArray());

                // The add-in queues its toasts on tasks of its own: give them a moment before the process ends.
                Thread.Sleep(500);
            }
        }

        private static void Serve(IAddin addin, string[] words)
        {
            try
            {
                string name = words.Length > 1 ? words[1] : null;
                string rest = words.Length > 2 ? words[2] : null;
                if (words[0] == "schedule")
                {
                    addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = name });
                    Console.WriteLine("schedule " + name + " done");
                }
                else if (words[0] == "event")
                {
                    addin.OnCustomEvents(new Event { Name = name, EventArgs = rest });
                    Console.WriteLine("event " + name + " done");
                }
                else
                {
                    var request = new Request { Contract = words[0], Command = name, Payload = rest };
                    Response response = addin.HandleRequest(request, progress => Console.WriteLine(name + " progress " + progress.ToJson()));
                    Console.WriteLine(name + " " + response.ToJson());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Join(" ", words) + " failed: " + e.Message);
            }
        }
    }
}
