/*
 * Decides whether the device's subscription is active and how many days remain by querying an
 * order service. IsSubscriptionvalid reads the serial number and mtm from ServiceTagsAgent, hashes
 * them with SHA-256 and calls GetSubscriptionState. GetSubscriptionState downloads the order list,
 * chooses one order with SelectOrder, judges it with CheckSubscriptionState and converts the time
 * left with CalculateRemainDays. A day count is computed only for an ACTIVE result.
 */
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.Vantage.SmartPerformanceAddin.Entry
{
    public class SubscriptionStatus
    {
        private const string clientTag = "SmartPerformanceAddin";
        private const string baseKey = "<BASE_KEY>";

        /// <summary>
        /// Returns true only when GetSubscriptionState reports ACTIVE. Any exception, such as a
        /// failed web request, is logged and yields false. remainDays starts at int.MinValue and is
        /// overwritten by GetSubscriptionState.
        /// </summary>
        public bool IsSubscriptionvalid(out int remainDays)
        {
            bool isValid = false;
            remainDays = int.MinValue;

            string serialNum;
            string mtm;
            ServiceTagsAgent.GetServiceTag(out serialNum, out mtm);

            // This call sits outside the try, but CalculateHashValue catches its own errors and
            // then returns an empty string.
            string hashvalue = CalculateHashValue(serialNum, mtm);
            try
            {
                string url;
                // IsProduction chooses between the production and staging hosts. The query carries
                // the serial number, mtm, source, client tag and hash.
                if (ServiceTagsAgent.IsProduction())
                {
                    LogUtil.Logger.Info("Configure file no exist. Take production URL");
                    url = "orders.example";
                }
                else
                {
                    LogUtil.Logger.Info("Configure file exists. Take none production URL");
                    url = "staging.orders.example";
                }

                string requestUrl = "https://" + url + "/api/v4/upsell/smart/getorders?serialNumber=" + serialNum + "&mtm=" + mtm + "&source=COMPANION&clientTag="
                    + clientTag + "&hash=" + hashvalue;
                SubscriptionState state = GetSubscriptionState(requestUrl, out remainDays);
                LogUtil.Logger.Info(string.Format("Checked subscription status:{0}", state));
                if (state == SubscriptionState.ACTIVE)
                {
                    isValid = true;
                }
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Warn("Exception while checking subscription status, " + exception.Message);
            }

            return isValid;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of serviceTag + mtm + the Base64 of the key with SHA-256, giving
        /// 64 upper-case hex characters. BitConverter.ToString turns bytes 0x0A 0xFF into "0A-FF",
        /// which becomes "0AFF" once the dashes are removed. On any exception the result is the
        /// empty string.
        /// </summary>
        public string CalculateHashValue(string serviceTag, string mtm)
        {
            string hash = string.Empty;
            try
            {
                string base64str = GetBase64String(baseKey);
                var plainText = serviceTag + mtm + base64str;
                using (SHA256 sha256Instance = SHA256.Create())
                {
                    hash = BitConverter.ToString(sha256Instance.ComputeHash(Encoding.UTF8.GetBytes(plainText))).Replace("-", "").ToUpperInvariant();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Got exception:" + e.Message);
            }

            return hash;
        }

        /// <summary>
        /// Encodes the ASCII bytes of key as Base64; characters outside ASCII become '?' before
        /// encoding.
        /// </summary>
        public string GetBase64String(string key)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(key));
        }

        /// <summary>
        /// Sends a GET with JSON Accept and content type plus a source header. The body is read
        /// only for status 200, using the response's declared charset when there is one, and
        /// GetResponse errors propagate to the caller. With no data the state stays INACTIVE and
        /// remainDays stays -1.
        /// </summary>
        public SubscriptionState GetSubscriptionState(string requestUrl, out int remainDays)
        {
            SubscriptionState state = SubscriptionState.INACTIVE;
            remainDays = -1;
            var responseSting = string.Empty;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl);
            request.ContentType = "application/json";
            request.KeepAlive = false;
            request.UserAgent = "VantageService/SmartPerformanceAddin";
            request.Accept = "application/json";
            request.Headers.Add("source", "COMPANION");
            LogUtil.Logger.Info("Get subscription state request");
            using (var webResponse = (HttpWebResponse)request.GetResponse())
            {
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    Stream webStream = webResponse.GetResponseStream();
                    StreamReader streamReader = null;

                    if (string.IsNullOrEmpty(webResponse.CharacterSet))
                    {
                        streamReader = new StreamReader(webStream);
                    }
                    else
                    {
                        streamReader = new StreamReader(webStream, Encoding.GetEncoding(webResponse.CharacterSet));
                    }

                    responseSting = streamReader.ReadToEnd();

                    webResponse.Close();
                    streamReader.Close();
                }
            }

            LogUtil.Logger.Info("Got response, check subscription state");

            SubscriptionApiResult subscriptionResult = JsonConvert.DeserializeObject<SubscriptionApiResult>(responseSting);
            if (subscriptionResult?.data != null)
            {
                Data orderItem = SelectOrder(subscriptionResult.data);
                if (orderItem != null)
                {
                    state = CheckSubscriptionState(orderItem);
                    if (state == SubscriptionState.ACTIVE)
                    {
                        DateTime expiredTime = orderItem.expiredTime;
                        TimeSpan remainSpan;
                        double remain = double.MinValue;

                        // Summary data measures from the nullable nowTime, and other data from
                        // currentTime. If that time is missing or already past the expiry, remain
                        // keeps double.MinValue.
                        if (orderItem.dataType.Equals(CloudDataType.Summary.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (orderItem.nowTime.HasValue)
                            {
                                if (expiredTime >= orderItem.nowTime.Value)
                                {
                                    remainSpan = expiredTime - orderItem.nowTime.Value;
                                    remain = remainSpan.TotalDays;
                                }
                            }
                        }
                        else
                        {
                            DateTime currentTime = orderItem.currentTime;
                            if (expiredTime >= currentTime)
                            {
                                remainSpan = expiredTime - currentTime;
                                remain = remainSpan.TotalDays;
                            }
                        }

                        // Partial days round up, so 2.1 days left reports 3.
                        remainDays = new SubscriptionStatus().CalculateRemainDays(remain);
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Prefers the first entry whose dataType is Summary, ignoring case. Failing that, it keeps
        /// entries already released (releaseDate not after currentTime), sorts them so the latest
        /// expiredTime comes first and returns that one. A null or empty list, or no match, gives
        /// null.
        /// </summary>
        public Data SelectOrder(List<Data> orderList)
        {
            List<Data> summaryOrders = orderList?.FindAll(data => data?.dataType != null && data.dataType.Equals(CloudDataType.Summary.ToString(), StringComparison.InvariantCultureIgnoreCase));
            if (summaryOrders?.Count > 0)
            {
                return summaryOrders[0];
            }

            List<Data> availableOrders = orderList?.FindAll(item => item?.releaseDate != null && item?.currentTime != null && item.releaseDate <= item.currentTime);
            if (availableOrders?.Count > 0)
            {
                // The comparer returns 1 when item2 expires no earlier than item1, which puts
                // item2 ahead and sorts by expiry, latest first.
                availableOrders.Sort((item1, item2) => {
                    if (item2?.expiredTime != null && item1?.expiredTime != null && item2.expiredTime >= item1.expiredTime)
                    {
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }
                });

                return availableOrders[0];
            }

            return null;
        }

        /// <summary>
        /// A Subscription-type order takes its state from the first product's subscriptionStatus,
        /// upper-cased and parsed into SubscriptionState; text that does not parse leaves INACTIVE.
        /// Any other order is ACTIVE unless its expiry is earlier than the reference time, so
        /// expiring exactly at that time still counts as ACTIVE.
        /// </summary>
        public SubscriptionState CheckSubscriptionState(Data order)
        {
            SubscriptionState state = SubscriptionState.INACTIVE;
            if (order != null)
            {
                if (order.dataType != null && order.orderType != null && order.orderType.Equals(CloudOrderType.Subscription.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    if (Enum.TryParse(order.products[0]?.subscriptionStatus.ToUpper(), out SubscriptionState result))
                    {
                        state = result;
                    }
                }
                else
                {
                    DateTime time;
                    if (order.dataType != null && order.dataType.Equals(CloudDataType.Summary.ToString(), StringComparison.InvariantCultureIgnoreCase) && order.nowTime.HasValue)
                    {
                        time = order.nowTime.Value;
                    }
                    else
                    {
                        time = order.currentTime;
                    }

                    state = order.expiredTime < time ? SubscriptionState.INACTIVE : SubscriptionState.ACTIVE;
                }
            }

            return state;
        }

        /// <summary>
        /// Rounds a positive fractional day count up: 2.1 gives 3, 2.0 gives 2 and 0.5 gives 1.
        /// </summary>
        public int CalculateRemainDays(double remain)
        {
            if (remain - (int)remain > 0)
            {
                return (int)remain + 1;
            }
            else
            {
                return (int)remain;
            }
        }
    }
}
