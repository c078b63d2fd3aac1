/*
 * Exposes Smart Performance operations as static handlers that each take a JSON payload and an
 * optional progress callback and return a Response. Each handler deserializes its request, calls
 * the shared SdkAgent or the schedule helpers, and wraps the outcome; an exception becomes an
 * error Response carrying its HResult and message. The two launch handlers run the scan on a
 * worker task and block on an event until it finishes. Meanwhile a pump task drains a queue of
 * progress Responses into the caller's callback. Progress from both the launch path and the
 * status-monitor path passes through ShouldReportStatus, which shares currentProgress so that only
 * rising percentages are forwarded. Status queries attach their callbacks to a shared list that a
 * single MonitorScan task feeds until the running scan exits.
 */
namespace Evritra.Vantage.SmartPerformanceAddin.ContractHandlers
{
    using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.Contract;
    using Evritra.VantageService.Utilities.EventHub;
    using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
    using Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    public static class SmartPerformanceContract
    {
        /// <summary>
        /// One agent instance shared by every handler, so scan state, progress events and readiness
        /// waits are common to all concurrent callers.
        /// </summary>
        public static readonly SmartPerformanceAgent SdkAgent = new SmartPerformanceAgent();

        private static DateTime lastProgressReportTime = DateTime.Now;
        
        /// <summary>
        /// Highest percentage forwarded so far; int.MinValue is the reset value, so the first
        /// numeric percentage of a scan, even 0, always passes ShouldReportStatus.
        /// </summary>
        private static int currentProgress = int.MinValue;

        /// <summary>
        /// Serialises the wait-for-ready and subscribe step of concurrent launch calls; the scan
        /// itself runs outside this lock.
        /// </summary>
        private static object lockObj = new object();

        public static Response Get_Readiness(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                // The payload is ignored; the agent's readiness text is returned as the result
                // payload unchanged.
                var result = SdkAgent.GetReadiness();
                LogUtil.Logger.Info(result);
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = result, Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static Response Launch_Scan(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                // Signalled by the worker when the scan returns or throws, or by ReportProgress
                // when forwarding fails; the calling thread blocks on it.
                using (ManualResetEventSlim callTerminitedEvent = new ManualResetEventSlim(false))
                {
                    ConcurrentQueue<Response> progressQueue = new ConcurrentQueue<Response>();
                    // Progress is only enqueued here and delivered by the pump task below, so the
                    // agent's event thread never runs the caller's callback directly.
                    Action<Response> action = progress =>
                    {
                        progressQueue.Enqueue(progress);
                    };
                    // The kickoff message {"progress":1} has no "percentage" field, so
                    // ShouldReportStatus fails to parse it, falls back to reporting, and the
                    // caller always gets this first tick without currentProgress changing.
                    var kickoffProgress = JsonConvert.SerializeObject(new { progress = 1 });
                    ReportProgress(action, kickoffProgress, callTerminitedEvent);
                    bool running = true;
                    Task task = Task.Run(() =>
                    {
                        try
                        {
                            // The stale high-water mark is cleared only when no scan is already
                            // running, so a caller joining a scan in progress does not get lower
                            // percentages re-reported.
                            if (!SdkAgent.IsScaning)
                            {
                                currentProgress = int.MinValue;
                            }

                            // Keeps spinning while running is true and then drains whatever is
                            // left, so progress enqueued just before the scan ended is still
                            // delivered before task.Wait returns.
                            while (running || !progressQueue.IsEmpty)
                            {
                                Response progress;
                                while (progressQueue.TryDequeue(out progress))
                                {
                                    progresscallback?.Invoke(progress);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Info("Got exception. " + ex.Message);
                        }
                    });

                    // Handler the agent raises for each progress message; it routes the message
                    // through the same filter and queue as the kickoff.
                    void MonitorHander(object sender, string message)
                    {
                        ReportProgress(action, message, callTerminitedEvent);
                    }

                    // Cleanup lambda tied to this using block: it unsubscribes the handler, resets
                    // currentProgress for the next scan and stops the pump loop.
                    using (DisposeAction clean = new DisposeAction(() =>
                    {
                        SdkAgent.ProgressEvent -= MonitorHander;
                        currentProgress = int.MinValue;
                        running = false;
                    }))
                    {
                        string result = null;
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        ScanRequest scanRequest = Serialization<ScanRequest>.FromJson(payload);
                        // Defaults to a plain scan when the payload deserializes to null.
                        bool firstScan = scanRequest?.FirstScan ?? false;
                        LogUtil.Logger.Info($"Is first scan?{firstScan}");

                        Task.Run(() =>
                        {
                            try
                            {
                                // Waiting for readiness and subscribing happen together under
                                // lockObj, so two launches cannot interleave these steps.
                                lock (lockObj)
                                {
                                    SdkAgent.WaitingForReadyToScan();
                                    SdkAgent.SubscribeEvent(MonitorHander);
                                }
                                // First scans use ScanAndFix, others Scan; either way the agent's
                                // returned text becomes the contract result, with ScanType null if
                                // the payload was null.
                                result = firstScan ? SdkAgent.ScanAndFix(scanRequest?.ScanType) : SdkAgent.Scan(scanRequest?.ScanType);
                                // The event is set on success and in the catch below, so a
                                // throwing scan cannot leave the caller blocked on Wait forever.
                                callTerminitedEvent.Set();
                            }
                            catch (Exception ex)
                            {
                                LogUtil.Logger.Debug(ex.Message);
                                callTerminitedEvent.Set();
                            }
                        });
                        // Blocks until the worker finishes or ReportProgress signals a failed
                        // callback; in the latter case result may still be null while the worker
                        // keeps scanning.
                        callTerminitedEvent.Wait();
                        sw.Stop();
                        // Stopping the pump before waiting on it lets its loop exit once the queue
                        // is empty.
                        running = false;
                        task.Wait();

                        // A null result means the scan threw or the wait ended early; the thrown
                        // exception is turned into an error Response by the outer catch.
                        if (result == null)
                        {
                            throw new Exception("Contract canceled due to client exit or crash");
                        }

                        // Metrics are sent only for interactive scans, not for ones started by a
                        // schedule.
                        if (!EnvironmentManager.IsScheduleScan)
                        {
                            bool isCanceled = false;
                            // Cancellation is detected by plain text matching: a result containing
                            // "state":true with no space after the colon counts as canceled,
                            // anything else as success.
                            if (result != null && result.Contains("\"state\":true"))
                            {
                                isCanceled = true;
                            }

                            var statusMsg = isCanceled ? "Cancel" : "Success";
                            if (firstScan)
                            {
                                ScanParam scanParam = new ScanParam
                                {
                                    Name = "ScanAndFix",
                                    FirstScan = true,
                                };
                                // Duration is whole seconds via Convert.ToInt32, which rounds half
                                // to even, so 12.5 s is sent as "12" and 13.5 s as "14".
                                MetricsRecorder.SendMetricsData("ScanAndFix", "0", scanParam.ToJson(), statusMsg, Convert.ToInt32(sw.Elapsed.TotalSeconds).ToString());
                            }
                            else
                            {
                                MetricsRecorder.SendMetricsData("Scan", "0", "Scan", statusMsg, Convert.ToInt32(sw.Elapsed.TotalSeconds).ToString());
                            }
                        }

                        LogUtil.Logger.Info(result);
                        return new Response() { Type = ResponseType.Result, Payload = result };
                    }
                }
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        /// <summary>
        /// Wraps a raw agent message as a Progress Response and hands it to the callback only if
        /// ShouldReportStatus accepts it.
        /// </summary>
        private static void ReportProgress(Action<Response> progresscallback, string message, ManualResetEventSlim callTerminitedEvent)
        {
            try
            {
                if (progresscallback == null)
                {
                    // With no callback nothing is reported, and the message is not run through the
                    // filter, so currentProgress is left unchanged.
                    LogUtil.Logger.Info("Found progress callback is null, can't report progress");
                    return;
                }

                var progress = new Response() { ErrorCode = 0, Payload = message, Type = ResponseType.Progress };

                if (ShouldReportStatus(message))
                {
                    progresscallback(progress);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while calling callback, " + ex.Message);
                // A failing callback ends the caller's wait early through the shared event; the
                // launch method then sees whatever result is set at that moment.
                callTerminitedEvent.Set();
            }
        }

        /// <summary>
        /// Same flow as Launch_Scan but always runs ScanAndFix and records metrics with FirstScan
        /// false; the payload supplies only ScanType.
        /// </summary>
        public static Response Launch_ScanAndFix(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                using (ManualResetEventSlim callTerminitedEvent = new ManualResetEventSlim(false))
                {
                    ConcurrentQueue<Response> progressQueue = new ConcurrentQueue<Response>();
                    Action<Response> action = progress =>
                    {
                        progressQueue.Enqueue(progress);
                    };
                    var kickoffProgress = JsonConvert.SerializeObject(new { progress = 1 });
                    ReportProgress(action, kickoffProgress, callTerminitedEvent);
                    bool running = true;
                    Task task = Task.Run(() =>
                    {
                        try
                        {
                            // As in Launch_Scan, the filter resets only when no scan is already
                            // running.
                            if (!SdkAgent.IsScaning)
                            {
                                currentProgress = int.MinValue;
                            }

                            while (running || !progressQueue.IsEmpty)
                            {
                                Response progress;
                                while (progressQueue.TryDequeue(out progress))
                                {
                                    progresscallback?.Invoke(progress);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Logger.Info("Got exception. " + ex.Message);
                        }
                    });

                    void MonitorHander(object sender, string message)
                    {
                        ReportProgress(action, message, callTerminitedEvent);
                    }

                    // Unsubscribes, resets the progress mark and stops the pump when the using
                    // block ends, including on the throw for a null result.
                    using (DisposeAction clean = new DisposeAction(() =>
                    {
                        SdkAgent.ProgressEvent -= MonitorHander;
                        currentProgress = int.MinValue;
                        running = false;
                    }))
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        ScanRequest scanRequest = Serialization<ScanRequest>.FromJson(payload);
                        string result = null;
                        Task.Run(() =>
                        {
                            try
                            {
                                // Shares lockObj with Launch_Scan, so launches of either kind wait
                                // and subscribe one at a time.
                                lock (lockObj)
                                {
                                    SdkAgent.WaitingForReadyToScan();
                                    SdkAgent.SubscribeEvent(MonitorHander);
                                }
                                result = SdkAgent.ScanAndFix(scanRequest?.ScanType);
                                // Signalled on both outcomes so the Wait below always returns.
                                callTerminitedEvent.Set();
                            }
                            catch (Exception ex)
                            {
                                LogUtil.Logger.Debug(ex.Message);
                                callTerminitedEvent.Set();
                            }
                        });
                        callTerminitedEvent.Wait();
                        sw.Stop();
                        running = false;
                        task.Wait();

                        // A null result is turned into an error Response by the outer catch.
                        if (result == null)
                        {
                            throw new Exception("Contract canceled due to client exit or crash");
                        }
                        if (!EnvironmentManager.IsScheduleScan)
                        {
                            // Same text match as Launch_Scan: "state":true in the result marks the
                            // run as canceled.
                            bool isCanceled = result != null && result.Contains("\"state\":true");
                            var statusMsg = isCanceled ? "Cancel" : "Success";

                            ScanParam scanParam = new ScanParam()
                            {
                                Name = "ScanAndFix",
                                FirstScan = false,
                            };
                            MetricsRecorder.SendMetricsData("ScanAndFix", "0", scanParam.ToJson(), statusMsg, Convert.ToInt32(sw.Elapsed.TotalSeconds).ToString());
                        }
                        LogUtil.Logger.Info(result);
                        return new Response() { Type = ResponseType.Result, Payload = result };
                    }
                }
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static Response Cancel_Scan(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                // The payload is ignored; the agent's cancel result is returned as given.
                var result = SdkAgent.CancelScan();
                LogUtil.Logger.Info(result);
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = result, Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static Response Get_History(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                // The deserialized request, possibly null, is passed to the agent unchanged.
                HistoryRequest request = Serialization<HistoryRequest>.FromJson(payload);
                var result = SdkAgent.GetHistory(request);
                LogUtil.Logger.Info(result);
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = result, Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static Response Get_ScanFixSummary(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                // false selects the general summary; Get_LastScanFixResult passes true for the
                // last run.
                var result = SdkAgent.GetScanFixSummary(false);
                LogUtil.Logger.Info(result);
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = result, Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static Response Get_LastScanFixResult(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                var result = SdkAgent.GetScanFixSummary(true);
                LogUtil.Logger.Info(result);
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = result, Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static Response Get_LastScanResult(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                ScanRequest request = Serialization<ScanRequest>.FromJson(payload);
                // A payload that deserializes to null throws here, and the catch turns that into
                // an error Response.
                var result = SdkAgent.GetLastScanResult(request.ScanType);
                LogUtil.Logger.Info(result);
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = result, Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        /// <summary>
        /// Scheduled and interactive scan status share one implementation; both wait for the
        /// current scan to exit.
        /// </summary>
        public static Response Get_ScheduleScanStatus(string payload, Action<Response> progressCallback)
        {
            return Get_ScanStatusInternal(payload, progressCallback);
        }

        public static Response Get_ScanningStatus(string payload, Action<Response> progressCallback)
        {
            return Get_ScanStatusInternal(payload, progressCallback);
        }

        /// <summary>
        /// Answers Idle straight away when no scan runs; otherwise it attaches the callback to the
        /// shared monitor, then blocks until the scan exits and returns the agent's LastScanResult.
        /// </summary>
        private static Response Get_ScanStatusInternal(string payload, Action<Response> progressCallback)
        {
            try
            {
                if (!SdkAgent.IsScaning)
                {
                    // Idle replies carry ErrorCode 0 but no Type, unlike the Result responses
                    // elsewhere.
                    ScheduleScanStatus response = new ScheduleScanStatus
                    {
                        ScanStatus = "Idle"
                    };
                    LogUtil.Logger.Info(response.ToJson());
                    return new Response() { ErrorCode = 0, Payload = response.ToJson() };
                }

                lock (_syncLock)
                {
                    // If progressCallback is not NULL, we add it to our callback list and our task can report progress
                    // If there are two or more processes to call with a progressCallback, our callback list will store the all Progress delegates that need to be called.
                    if (progressCallback != null)
                    {
                        _callbacks.Add(progressCallback);
                        // The kickoff is the bare string "1", sent on its own task without the
                        // percentage filter, so it does not move currentProgress.
                        Task.Run(() => 
                        {
                            var kickoffProgress = "1";
                            progressCallback(new Response() { ErrorCode = 0, Payload = kickoffProgress, Type = ResponseType.Progress });
                        });
                    }
                }

                // Only one monitor runs at a time; later callers join its callback list, and a new
                // monitor starts once the previous one has finished or cleared itself.
                if (_monitorTask == null || _monitorTask.IsCompleted)
                {
                    _monitorTask = Task.Run(() => MonitorScan());
                }

                // Blocks this caller until the scan exits, so the reply is the final result rather
                // than a snapshot.
                SdkAgent.WaitForScanToExit();

                return new Response() { ErrorCode = 0, Payload = SdkAgent.LastScanResult };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        /// <summary>
        /// The running MonitorScan task, or null after it has cleaned up.
        /// </summary>
        private static Task _monitorTask;
        /// <summary>
        /// Guards _callbacks and the reset of _monitorTask.
        /// </summary>
        private static readonly object _syncLock = new object();
        /// <summary>
        /// Callbacks from every status caller attached during the current scan; cleared when the
        /// monitor ends.
        /// </summary>
        private static readonly List<Action<Response>> _callbacks = new List<Action<Response>>();

        /// <summary>
        /// Subscribes once for all status callers, forwards filtered progress to each of them, and
        /// unsubscribes when the scan exits.
        /// </summary>
        private static void MonitorScan()
        {
            try
            {
                LogUtil.Logger.Error("Start MonitorScan");

                SdkAgent.SubscribeEvent(ProgressHandler);

                // Blocks the monitor task for the rest of the scan while progress arrives through
                // ProgressHandler.
                SdkAgent.WaitForScanToExit();

                SdkAgent.CancelSubscribeEvent();

                return;

                // Local handler for agent progress; messages rejected by ShouldReportStatus are
                // dropped for every listener at once.
                void ProgressHandler(object sender, string message)
                {
                    var result = new Response() { ErrorCode = 0, Payload = message, Type = ResponseType.Progress };

                    // Filter scanning progress report
                    if (ShouldReportStatus(message))
                    {
                        NotifyCallbacks(result);
                    }
                }
            }
            catch (Exception ex)
            {
                // occur error
                var result = new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
                // On failure every attached caller receives an error Response instead of further
                // progress.
                LogUtil.Logger.Error("MonitorScan failed: " + ex.Message);
                NotifyCallbacks(result);
            }
            finally
            {
                lock (_syncLock)
                {
                    // Clearing the list and the task together means callbacks from this scan do
                    // not receive progress from the next one, and the next status call starts a
                    // fresh monitor.
                    _callbacks.Clear();
                    _monitorTask = null;
                }
            }
        }

        private static void NotifyCallbacks(Response response)
        {
            List<Action<Response>> callbacks;
            lock (_syncLock)
            {
                // The list is copied under the lock so callbacks run outside it and callers can
                // keep adding while notifications go out.
                callbacks = new List<Action<Response>>(_callbacks);
            }

            foreach (var callback in callbacks)
            {
                try
                {
                    callback?.Invoke(response);
                }
                catch (Exception ex)
                {
                    // A throwing callback is logged and skipped, so the remaining callbacks still
                    // run.
                    LogUtil.Logger.Warn("Callback failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds one schedule for the requested scan type and registers it; scan types other than
        /// the two listed are refused with State false and nothing registered.
        /// </summary>
        public static Response ScheduleScan(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                ScheduleSubArgs subevent = new ScheduleSubArgs();
                ScheduleScanRequest request = Serialization<ScheduleScanRequest>.FromJson(payload);
                if (request.ScanType == "Evritra.Vantage.SmartPerformance.SScan" || request.ScanType == "Evritra.Vantage.SmartPerformance.SScanAndFix")
                {
                    // Frequency values are matched exactly and case-sensitively; any other value
                    // leaves Schedules unassigned, yet the event is still registered and State
                    // true returned.
                    if (request.Frequency == "everyday")
                    {
                        subevent.Schedules = new ScheduleSubscription[]
                        {
                                new ScheduleSubscription()
                                {
                                    TaskName = request.ScanType,
                                    Triggers = new ScheduleTrigger[]
                                    {
                                        ScheduleTrigger.CreateDailyTrigger(
                                            request.Time,
                                            "00:00:00")
                                    },
                                },
                        };
                    }
                    else if (request.Frequency == "onceaweek")
                    {
                        // Day must match a DaysOfWeek member name exactly, since Enum.Parse is
                        // case-sensitive here; an unknown name throws and yields an error
                        // Response.
                        DaysOfWeek days = (DaysOfWeek)Enum.Parse(typeof(DaysOfWeek), request.Day);
                        subevent.Schedules = new ScheduleSubscription[]
                        {
                                new ScheduleSubscription()
                                {
                                    TaskName = request.ScanType,
                                    Triggers = new ScheduleTrigger[]
                                    {
                                        ScheduleTrigger.CreateWeeklyTrigger(
                                            request.Time,
                                            "00:00:00",
                                            days
                                        )
                                    },
                                },
                        };
                    }
                    else if (request.Frequency == "everyotherweek")
                    {
                        DaysOfWeek days = (DaysOfWeek)Enum.Parse(typeof(DaysOfWeek), request.Day);
                        subevent.Schedules = new ScheduleSubscription[]
                        {
                                new ScheduleSubscription()
                                {
                                    TaskName = request.ScanType,
                                    Triggers = new ScheduleTrigger[]
                                    {
                                        ScheduleTrigger.CreateWeeklyTrigger(
                                            request.Time,
                                            "00:00:00",
                                            days,
                                            2
                                        )
                                    },
                                },
                        };
                    }
                    else if (request.Frequency == "onceamonth")
                    {
                        subevent.Schedules = new ScheduleSubscription[]
                        {
                                new ScheduleSubscription()
                                {
                                    TaskName = request.ScanType,
                                    Triggers = new ScheduleTrigger[]
                                    {
                                        ScheduleTrigger.CreateMonthlyTrigger(
                                            request.Date,
                                            request.Time,
                                            "00:00:00",
                                            MonthsOfYear.AllMonths)
                                    },
                                }
                        };
                    }

                    // The schedule is keyed by TaskName, the scan type, which is the same key
                    // GetNextScanRunTime and DeleteScheduleScan pass to EventHelper.
                    EventHelper.RegisterEvent(subevent);
                    LogUtil.Logger.Info(subevent.ToJson());
                    ScanState response = new ScanState
                    {
                        State = true
                    };
                    return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = response.ToJson(), Type = ResponseType.Result };
                }
                else
                {
                    ScanState response = new ScanState
                    {
                        State = false
                    };
                    // Refused requests still log the empty subscription before returning State
                    // false.
                    LogUtil.Logger.Info(subevent.ToJson());
                    return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = response.ToJson(), Type = ResponseType.Result };
                }
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static Response GetNextScanRunTime(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                ScanRequest request = Serialization<ScanRequest>.FromJson(payload);
                Scantime response = new Scantime();
                // Only the two schedulable scan types are looked up; for others NextRunTime keeps
                // whatever value Scantime starts with.
                if (request.ScanType == "Evritra.Vantage.SmartPerformance.SScan" || request.ScanType == "Evritra.Vantage.SmartPerformance.SScanAndFix")
                {
                    response.NextRunTime = EventHelper.GetNextRunTime(request.ScanType);
                }

                LogUtil.Logger.Info(response.NextRunTime.ToString());
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = response.ToJson(), Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static Response DeleteScheduleScan(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                ScanRequest request = Serialization<ScanRequest>.FromJson(payload);
                ScanState response = new ScanState();
                // ScanType is trimmed before use as the schedule key; a null ScanType or payload
                // throws and returns an error Response.
                EventHelper.UnRegisterScheduleEvent(request.ScanType.Trim());
                // State is reported true whenever the unregister call returns without throwing.
                response.State = true;
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = response.ToJson(), Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        public static Response Get_LastScanTime(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                // Read from the current user's add-in settings under the LastScanTime key; the
                // value is returned as a string without parsing.
                string lastScanTime = AddinSetting.CurrentUser.Read(AddinSettingConst.LastScanTime);
                LogUtil.Logger.Info("Get last scan time is:" + lastScanTime);
                var response = new GetLastScanTimeResponse
                {
                    LastScanTime = lastScanTime
                };
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = response.ToJson(), Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, the error path still returns a Result payload, with
                // LastScanTime set to empty.
                var response = new GetLastScanTimeResponse
                {
                    LastScanTime = string.Empty
                };
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message, Payload = response.ToJson(), Type = ResponseType.Result };
            }
        }

        public static Response Write_SmartPerformanceActivity(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                // The root is joined by plain string concatenation, so it must end with a path
                // separator for the folder to be placed inside it.
                var smartPerformancePath = VantageConfigUtil.ConfigurationRoot + @"AddinData\Evritra.Vantage.SmartPerformanceAddin";
                if (!Directory.Exists(smartPerformancePath))
                {
                    Directory.CreateDirectory(smartPerformancePath);
                }

                SmartPerformanceActivity request = Serialization<SmartPerformanceActivity>.FromJson(payload);

                var file = Path.Combine(smartPerformancePath, "SmartPerformanceActivity.xml");
                // The first write creates the activity XML, passing "True" as an extra flag; later
                // writes update the existing file with the two request values.
                if (!File.Exists(file))
                {
                    SdkAgent.createsp_activityxml(file, "True", request.HasUserRunFreePCScan, request.IsSubscribed);
                }
                else
                {
                    SdkAgent.write_activity(file, request.HasUserRunFreePCScan, request.IsSubscribed);
                }

                // State true is returned whenever both calls above complete without throwing.
                ScanState response = new ScanState()
                {
                    State = true
                };
                return new Response() { ErrorCode = 0, ErrorDesc = string.Empty, Payload = response.ToJson(), Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

        /// <summary>
        /// Decides whether a progress message is forwarded: messages with a numeric "percentage"
        /// pass only if strictly above currentProgress, which they then become; messages that
        /// cannot be read always pass.
        /// </summary>
        private static bool ShouldReportStatus(string message)
        {
            var shouldReport = false;
            try
            {
                JObject scanprogress = JObject.Parse(message);
                // A missing "percentage" field or a non-integer value throws and lands in the
                // catch.
                int percentage = int.Parse(scanprogress["percentage"].ToString());
                LogUtil.Logger.Info("Got progress message:" + message);
                LogUtil.Logger.Info(string.Format("Got progress from SDK:{0}", percentage));
                // Example: after a reset, 0 passes and sets the mark to 0, 5 passes, a repeated 5
                // or a later 3 is dropped, and 7 passes.
                if (percentage > currentProgress)
                {
                    shouldReport = true;
                    currentProgress = percentage;
                }
                else
                {
                    LogUtil.Logger.Info($"{percentage}<={currentProgress}, not report");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Check whether send progress got exception:" + ex.Message + ". Default should send.");
                // Unreadable messages such as the {"progress":1} kickoff are reported and leave
                // currentProgress untouched.
                shouldReport = true;
            }

            return shouldReport;
        }
    }
}
