// Stand-in for the Vantage service framework (not available here): the event hub and the task scheduler.
// Custom events are logged; scheduled tasks are kept by task name in Schedules.json under the configuration root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.EventHub
{
    public static class EventHelper
    {
        private static readonly object FileLock = new object();

        private static string FilePath => VantageConfigUtil.ConfigurationRoot + "Schedules.json";

        public static void RegisterCustomEvent(EventSubscription subscription)
        {
            LogUtil.LogUtil.Logger.Info("Registered custom event " + subscription.Name);
        }

        public static void FireCustomEvent(Event e)
        {
            LogUtil.LogUtil.Logger.Info("Fired custom event " + e.Name + " " + e.EventArgs);
        }

        /// <summary>
        /// Stores the tasks, replacing those of the same name; 0 when stored.
        /// </summary>
        public static int RegisterEvent(ScheduleSubArgs args)
        {
            if (args?.Schedules == null || args.Schedules.Length == 0)
            {
                return 1;
            }

            lock (FileLock)
            {
                Dictionary<string, ScheduleSubscription> tasks = Load();
                foreach (ScheduleSubscription schedule in args.Schedules)
                {
                    tasks[schedule.TaskName] = schedule;
                }

                Save(tasks);
                return 0;
            }
        }

        /// <summary>
        /// Removes the task; 0 when removed, 1 when there is no such task.
        /// </summary>
        public static int UnRegisterScheduleEvent(string taskName)
        {
            lock (FileLock)
            {
                Dictionary<string, ScheduleSubscription> tasks = Load();
                if (!tasks.Remove(taskName))
                {
                    return 1;
                }

                Save(tasks);
                return 0;
            }
        }

        public static DateTime? GetNextRunTime(string taskName)
        {
            ScheduleSubscription task;
            lock (FileLock)
            {
                if (!Load().TryGetValue(taskName, out task))
                {
                    throw new InvalidOperationException("No scheduled task named " + taskName);
                }
            }

            DateTime now = DateTime.Now;
            return task.Triggers?.Select(trigger => trigger.GetNextRunTime(now)).Where(time => time.HasValue).Min();
        }

        private static Dictionary<string, ScheduleSubscription> Load()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, ScheduleSubscription>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, ScheduleSubscription>()
                : new Dictionary<string, ScheduleSubscription>();
        }

        private static void Save(Dictionary<string, ScheduleSubscription> tasks)
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(tasks, Formatting.Indented));
        }
    }
}
