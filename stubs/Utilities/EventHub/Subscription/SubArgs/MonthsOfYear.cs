// Stand-in for the Vantage service framework (not available here): months of a monthly trigger.
using System;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    [Flags]
    public enum MonthsOfYear
    {
        January = 1,
        February = 2,
        March = 4,
        April = 8,
        May = 16,
        June = 32,
        July = 64,
        August = 128,
        September = 256,
        October = 512,
        November = 1024,
        December = 2048,
        AllMonths = 4095
    }
}
