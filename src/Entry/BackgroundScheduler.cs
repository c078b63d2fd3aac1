namespace Evritra.Vantage.SmartPerformanceAddin.Entry
{
    /// <summary>
    /// Enum user subscription state
    /// </summary>
    public enum SubscriptionState
    {
        /// <summary>
        /// Not subscribed to the service
        /// </summary>
        INACTIVE = 0,
        /// <summary>
        /// Subscribed and active status
        /// </summary>
        ACTIVE = 1,
        /// <summary>
        /// Subscribed but expired service
        /// </summary>
        EXPIRED = 2,
        /// <summary>
        /// subscribed but blocked service (use must pay the money)
        /// </summary>
        BLOCKED = 3,
        /// <summary>
        /// subscribed but SUSPEND service
        /// </summary>
        SUSPEND = 4
    }

    /// <summary>
    /// Numbering differs from SubscriptionState, where ACTIVE is 1 and BLOCKED is 3, so convert
    /// between them by name rather than by casting the integer.
    /// </summary>
    enum CloudSubscriptionStatus
    {
        Active = 0,
        Blocked = 1,
        Suspend = 2
    }

    /// <summary>
    /// Values are set explicitly, so reordering members does not change any stored or compared
    /// integer.
    /// </summary>
    enum CloudBillingCycle
    {
        Annual = 0,
        Quarterly = 1,
        Monthly = 2
    }

    enum CloudOrderType
    {
        Subscription = 0,
    }

    enum CloudEvritraIDMatch
    {
        Match = 0,
        NotMatch = 1,
        Missing = 2
    }

    enum CloudDataType
    {
        Summary = 0,
    };
}
