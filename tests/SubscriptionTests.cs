/*
 * Tests the SmartPerformance add-in's subscription logic: the expire reminder task, choosing an
 * order, reading its state, counting the days left and fetching orders over HTTP. The reminder
 * tests run inside an AddinHost and check its log text. The order tests build Data records through
 * Order, all dated against the fixed Now. The HTTP test answers one request with JSON from a local
 * HttpListener. PaidAgent stands in for the state agent to report a paid subscription with a
 * chosen number of days left.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Evritra.Vantage.SmartPerformanceAddin.Entry;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Xunit;

namespace Evritra.Vantage.SmartPerformanceAddin.Tests
{
    public class SubscriptionTests
    {
        /// <summary>
        /// Shared by every built order and matching the served JSON times, so expiry offsets are
        /// exact day counts.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0);

        [Fact]
        public void ExpireReminderOfAnUnpaidUserQueuesNothing()
        {
            using (var host = new AddinHost())
            {
                host.Addin.OnSchedulerEvent(new ScheduleEventArgs { TaskName = "SmartPerformance.ExpireReminder" });

                // The skip must be logged with no RPC request sent, and the cached state read
                // afterwards must still be NotSubscribed.
                Assert.Contains("Not subscribed, no expire reminder.", host.Log);
                Assert.DoesNotContain("RpcClient request", host.Log);
                var cached = new SubscriptionStateAgent { SmartServiceName = "SmartPerformance" }.GetCachedSubscriptionState();
                Assert.Equal(CacheState.NotSubscribed, cached.SubscribeState);
            }
        }

        [Fact]
        public void ExpireReminderOfAPaidUserIsQueuedOnACheckingDayOnly()
        {
            using (var host = new AddinHost())
            {
                // 6.5 days left rounds up to 7, as CalculateRemainDays shows, and 7 is a checking
                // day, so one request is logged carrying the expiry-days value 7.
                var agent = new ExpireRemindAgent { SmartServiceName = "SmartPerformance", SubscriptionStateAgent = new PaidAgent { DaysLeft = 6.5 } };
                agent.OnExpireRemindTask();
                Assert.Contains("ECD9C584-181C-47C4-9A92-B67CD1878C25", host.Log);
                // The backslash-escaped quotes match JSON nested inside an already escaped string
                // in the log.
                Assert.Contains("_EXPIRY_DAYS_\\\",\\\"value\\\":\\\"7\\\"", host.Log);

                agent.SubscriptionStateAgent = new PaidAgent { DaysLeft = 5 };
                agent.OnExpireRemindTask();
                Assert.Contains("5 days to expire is not a checking day", host.Log);
                // With 5 days the task logs its skip, so the log still holds only the single
                // request from the 7-day run.
                Assert.Single(Regex.Matches(host.Log, "RpcClient request"));
            }
        }

        [Fact]
        public void SelectOrderTakesASummaryElseTheReleasedOrderThatExpiresLast()
        {
            var status = new SubscriptionStatus();
            Data early = Order(Now.AddDays(10), released: true);
            Data late = Order(Now.AddDays(90), released: true);
            Data unreleased = Order(Now.AddDays(300), released: false);
            Data summary = Order(Now.AddDays(1), released: false);
            summary.dataType = "Summary";

            // The unreleased order expires last but is passed over. A summary wins even when it
            // expires first and is unreleased. A list with only unreleased orders gives null.
            Assert.Same(late, status.SelectOrder(new List<Data> { early, unreleased, late }));
            Assert.Same(summary, status.SelectOrder(new List<Data> { late, summary }));
            Assert.Null(status.SelectOrder(new List<Data> { unreleased }));
        }

        [Fact]
        public void CheckSubscriptionStateReadsSubscriptionsAndExpiry()
        {
            var status = new SubscriptionStatus();
            Data subscription = Order(Now.AddDays(-5), released: true);
            subscription.orderType = "Subscription";
            subscription.products = new List<Products> { new Products { subscriptionStatus = "blocked" } };
            Data summary = Order(Now.AddDays(1), released: true);
            summary.dataType = "Summary";
            summary.nowTime = Now.AddDays(2);

            // The expired subscription is reported as BLOCKED, so a blocked product status
            // outranks expiry.
            Assert.Equal(SubscriptionState.BLOCKED, status.CheckSubscriptionState(subscription));
            Assert.Equal(SubscriptionState.ACTIVE, status.CheckSubscriptionState(Order(Now.AddDays(1), released: true)));
            Assert.Equal(SubscriptionState.INACTIVE, status.CheckSubscriptionState(Order(Now.AddDays(-1), released: true)));
            // The summary's expiry is a day after currentTime but before its nowTime, so it counts
            // as INACTIVE.
            Assert.Equal(SubscriptionState.INACTIVE, status.CheckSubscriptionState(summary));
            // Fractional days round up, while whole days stay as they are.
            Assert.Equal(7, status.CalculateRemainDays(6.1));
            Assert.Equal(7, status.CalculateRemainDays(7));
        }

        [Fact]
        public async Task GetSubscriptionStateAsksTheOrdersServiceAndCountsTheDaysLeft()
        {
            // Binding to port 0 lets the system pick a free loopback port. The listener is then
            // stopped so HttpListener can claim that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/getorders/";
            port.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // GetSubscriptionState blocks until it gets a reply, so this one request is served
                // on a background task.
                Task serve = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("{\"code\":0,\"data\":[{\"dataType\":\"Summary\",\"currentTime\":\"2026-06-01T12:00:00\","
                        + "\"nowTime\":\"2026-06-01T12:00:00\",\"expiredTime\":\"2026-06-15T00:00:00\"}]}");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                SubscriptionState state = new SubscriptionStatus().GetSubscriptionState(url + "?serialNumber=S1", out int remainDays);

                // Awaiting makes any exception on the server side fail the test.
                await serve;
                Assert.Equal(SubscriptionState.ACTIVE, state);
                // From the summary's nowTime, 12:00 on the 1st, to expiry at 00:00 on the 15th is
                // 13.5 days, which rounds up to 14.
                Assert.Equal(14, remainDays);
            }
        }

        /// <summary>
        /// A released order got its releaseDate 30 days before Now, and an unreleased one 30 days
        /// after.
        /// </summary>
        private static Data Order(DateTime expiredTime, bool released)
        {
            return new Data
            {
                dataType = "Order",
                orderType = "Purchase",
                currentTime = Now,
                releaseDate = released ? Now.AddDays(-30) : Now.AddDays(30),
                expiredTime = expiredTime
            };
        }

        /// <summary>
        /// The test's own paid answer; its checking days are the add-in's own.
        /// </summary>
        private class PaidAgent : ISubscriptionStateAgent
        {
            public double DaysLeft { get; set; }

            public string SmartServiceName { get; set; }

            public CachedSubscrptionState GetSubscriptionState(string serviceTag)
            {
                // Expiry is Now plus DaysLeft, so fractional values test the rounding in the
                // reminder path.
                var order = new Data { dataType = "Order", currentTime = Now, expiredTime = Now.AddDays(DaysLeft) };
                return new CachedSubscrptionState { SubscribeState = CacheState.Subscribed, SubscriptionDetail = order };
            }

            /// <summary>
            /// No cached state is offered, so the reminder must take the fresh answer from
            /// GetSubscriptionState.
            /// </summary>
            public CachedSubscrptionState GetCachedSubscriptionState() => null;

            public Dictionary<string, string> GetCheckingDays()
            {
                return new SubscriptionStateAgent { SmartServiceName = SmartServiceName }.GetCheckingDays();
            }
        }
    }
}
