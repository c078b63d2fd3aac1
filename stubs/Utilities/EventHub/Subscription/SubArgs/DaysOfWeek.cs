// Stand-in for the Vantage service framework (not available here): days of a weekly trigger.
using System;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    [Flags]
    public enum DaysOfWeek
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64
    }
}
