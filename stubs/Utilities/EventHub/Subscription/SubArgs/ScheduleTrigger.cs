// Stand-in for the Vantage service framework (not available here): when a scheduled task runs.
// Daily at the start's time of day; weekly on the given days, every N weeks counted from the start's week;
// monthly on the given days of the given months. The random delay is kept but not applied.
using System;
using System.Globalization;
using System.Linq;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    public class ScheduleTrigger
    {
        public string Kind { get; set; }

        public string StartBoundary { get; set; }

        public string RandomDelay { get; set; }

        public DaysOfWeek DaysOfWeek { get; set; }

        public short WeeksInterval { get; set; } = 1;

        public int[] DaysOfMonth { get; set; }

        public MonthsOfYear MonthsOfYear { get; set; }

        public static ScheduleTrigger CreateDailyTrigger(string start, string delay)
        {
            return new ScheduleTrigger { Kind = "Daily", StartBoundary = start, RandomDelay = delay };
        }

        public static ScheduleTrigger CreateWeeklyTrigger(string start, string delay, DaysOfWeek days, short weeksInterval = 1)
        {
            return new ScheduleTrigger { Kind = "Weekly", StartBoundary = start, RandomDelay = delay, DaysOfWeek = days, WeeksInterval = weeksInterval };
        }

        public static ScheduleTrigger CreateMonthlyTrigger(int[] days, string start, string delay, MonthsOfYear months)
        {
            return new ScheduleTrigger { Kind = "Monthly", StartBoundary = start, RandomDelay = delay, DaysOfMonth = days, MonthsOfYear = months };
        }

        /// <summary>
        /// The first run after <paramref name="now"/>, null when the trigger never runs again.
        /// </summary>
        public DateTime? GetNextRunTime(DateTime now)
        {
            DateTime start = DateTime.Parse(StartBoundary, CultureInfo.InvariantCulture);
            DateTime day = (start > now ? start : now).Date;
            for (int i = 0; i < 1500; i++, day = day.AddDays(1))
            {
                DateTime run = day + start.TimeOfDay;
                if (run >= start && run > now && RunsOn(day, start))
                {
                    return run;
                }
            }

            return null;
        }

        private bool RunsOn(DateTime day, DateTime start)
        {
            switch (Kind)
            {
                case "Weekly":
                    int weeks = (day.AddDays(-(int)day.DayOfWeek) - start.Date.AddDays(-(int)start.DayOfWeek)).Days / 7;
                    return DaysOfWeek.HasFlag((DaysOfWeek)(1 << (int)day.DayOfWeek)) && weeks % Math.Max((short)1, WeeksInterval) == 0;
                case "Monthly":
                    return MonthsOfYear.HasFlag((MonthsOfYear)(1 << (day.Month - 1))) && DaysOfMonth != null && DaysOfMonth.Contains(day.Day);
                default:
                    return true;
            }
        }
    }
}
