/*
 * Data shapes for a subscription service reply: a result code, timing and message, plus a list of
 * order records. Each record holds billing, status and time fields and a list of products.
 */
namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    using System;
    using System.Collections.Generic;

    public class Msg
    {
        public string desc { get; set; }
    }

    public class Products
    {
        public string productCode { get; set; }
        public string productName { get; set; }
        public string productType { get; set; }
        public string subscriptionStatus { get; set; }

        /// <summary>
        /// Nullable, so a missing term can be told apart from a term of zero.
        /// </summary>
        public int? unitTerm { get; set; }

    }

    public class Data
    {
        public string cartId { get; set; }
        public string orderNumber { get; set; }
        public string serialNumber { get; set; }
        public string paymentMethod { get; set; }
        public string payPrice { get; set; }
        public string currency { get; set; }
        public string productType { get; set; }
        public string billingCycle { get; set; }
        public string subscriptionTerm { get; set; }
        /// <summary>
        /// Status, cycle and type fields are strings rather than enums, so any value is kept as
        /// received.
        /// </summary>
        public string subscriptionStatus { get; set; }
        public bool? autoRenew { get; set; }
        public string dataType { get; set; }
        public string orderType { get; set; }
        public string evritraIdMatch { get; set; }
        /// <summary>
        /// Non-nullable DateTime fields hold DateTime.MinValue when unset, unlike nowTime, which
        /// stays null.
        /// </summary>
        public DateTime releaseDate { get; set; }
        public DateTime createTime { get; set; }
        public DateTime currentTime { get; set; }
        public DateTime? nowTime { get; set; }
        public DateTime expiredTime { get; set; }
        public string status { get; set; }
        public IList<Products> products { get; set; }
    }

    public class SubscriptionApiResult
    {
        public int code { get; set; }
        public int costMillis { get; set; }
        public Msg msg { get; set; }
        public List<Data> data { get; set; }
    }
}
