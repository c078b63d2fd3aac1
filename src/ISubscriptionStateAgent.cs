/*
 * Declares how callers get a user's subscription state, either looked up for a service tag or read
 * from a cache, plus per-service checking days.
 */
namespace Evritra.Vantage.SmartPerformanceAddin
{
    using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes;
    using System.Collections.Generic;

    public interface ISubscriptionStateAgent
    {
        string SmartServiceName { set; get; }
        Dictionary<string, string> GetCheckingDays();
        CachedSubscrptionState GetSubscriptionState(string serviceTag);
        CachedSubscrptionState GetCachedSubscriptionState();
    }
}
