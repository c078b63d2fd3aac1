/*
 * Wraps an SDK SysFunctions object created with data and log folders under the configuration root,
 * and exposes its scan, cancel, history and result calls. SDK progress messages are forwarded
 * through ProgressEvent. Each long operation has a busy flag paired with a ManualResetEventSlim
 * that is reset while busy and set when idle, so the Wait methods block until the operation ends.
 * The read calls throw while another read, a scan or a cancel is under way. A scan is entered
 * through WaitingForReadyToScan, which waits out the readers and raises IsScaning; Scan,
 * ScanAndFix and CancelScan lower it. Two further methods create and update a small XML activity
 * file.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using SmartCareSDK;

namespace Evritra.Vantage.SmartPerformanceAddin
{
    public class SmartPerformanceAgent
    {

        /// <summary>
        /// All four events start signaled, matching the idle flags, so waits return at once until
        /// an operation marks itself busy.
        /// </summary>
        private readonly ManualResetEventSlim _scanningEvent = new ManualResetEventSlim(true);
        private readonly ManualResetEventSlim _fetchHistoryEvent = new ManualResetEventSlim(true);
        /// <summary>
        /// This event has no public wait method; WaitingForReadyToScan waits on it directly.
        /// </summary>
        private readonly ManualResetEventSlim _gettingScanFixSummaryEvent = new ManualResetEventSlim(true);
        private readonly ManualResetEventSlim _getScanResultEvent = new ManualResetEventSlim(true);
        

        private readonly SysFunctions _objSmartCare;
        public string LastScanResult { get; private set; }

        public event EventHandler<string> ProgressEvent;

        private bool _isScaning;

        public string _dbPath;
        public string _logPath;

        /// <summary>
        /// _isfetchinghistory, _isgettingscanresult and _isgettingscanfixsummary back the busy
        /// properties below, so assigning them directly changes a flag without touching its event.
        /// _iscancelling has no paired event.
        /// </summary>
        public bool _isfetchinghistory = false;
        public bool _iscancelling = false;
        public bool _isgettingscanresult = false;
        public bool _isgettingscanfixsummary = false;

        /// <summary>
        /// Setting IsScaning to false here also signals the scanning event. The folders are built
        /// by plain concatenation, so ConfigurationRoot must already end with a path separator.
        /// </summary>
        public SmartPerformanceAgent()
        {
            IsScaning = false;
            _dbPath = VantageConfigUtil.ConfigurationRoot + @"AddinData\Evritra.Vantage.SmartPerformanceAddin";
            _logPath = VantageConfigUtil.ConfigurationRoot + @"Logs\SmartPerformance";            
            _objSmartCare = new SysFunctions(_dbPath, _logPath);
            // ProgressEvent is read each time the SDK reports, so SubscribeEvent and
            // CancelSubscribeEvent affect later messages without re-hooking the SDK.
            _objSmartCare.Progress += message => ProgressEvent?.Invoke(this, message);

        }

        public void WaitForScanToExit() => _scanningEvent.Wait();

        public void WaitForGetHistory()
        {
            LogUtil.Logger.Info(@"Begin waiting for GetHistory");
            _fetchHistoryEvent.Wait();
            LogUtil.Logger.Info(@"End waiting for GetHistory");
        }
        
        public void WaitForGetScanResult()
        {
            LogUtil.Logger.Info(@"Begin waiting for GetLastScanResult");
            _getScanResultEvent.Wait();
            LogUtil.Logger.Info(@"End waiting for GetLastScanResult");
        }

        /// <summary>
        /// The setter keeps _scanningEvent in step: it is reset while scanning so WaitForScanToExit
        /// blocks, and set again when the flag is cleared.
        /// </summary>
        public bool IsScaning
        {
            get => _isScaning;

            private set
            {
                _isScaning = value;

                if (_isScaning)
                    _scanningEvent.Reset();
                else
                    _scanningEvent.Set();
            }
        }

        public bool IsFetchingHistory
        {
            get => _isfetchinghistory;

            private set
            {
                _isfetchinghistory = value;

                if (_isfetchinghistory)
                    _fetchHistoryEvent.Reset();
                else
                    _fetchHistoryEvent.Set();
            }
        }

        public bool Isgettingscanfixsummary
        {
            get => _isgettingscanfixsummary;

            private set
            {
                _isgettingscanfixsummary = value;

                if (_isgettingscanfixsummary)
                    _gettingScanFixSummaryEvent.Reset();
                else
                    _gettingScanFixSummaryEvent.Set();
            }
        }

        public bool IsGetScanResult
        {
            get => _isgettingscanresult;

            private set
            {
                _isgettingscanresult = value;

                if (_isgettingscanresult)
                    _getScanResultEvent.Reset();
                else
                    _getScanResultEvent.Set();
            }
        }

        public string GetReadiness() => _objSmartCare.GetReadiness();

        /**
         * Scan 
         */
        public string Scan(string scanType)
        {
            // Scan does not raise IsScaning; WaitingForReadyToScan does that beforehand. The
            // action handed to DisposeAction lowers the flag when the using block is disposed.
            using (new DisposeAction(() =>
            {
                LogUtil.Logger.Info(@"End to scan");
                IsScaning = false;
            }))
            {
                LogUtil.Logger.Info(@"Begin to scan");

                LastScanResult = _objSmartCare.Scan(scanType);
                // The time is stored in UTC in the sortable "s" format, and only after the SDK
                // call returns, so a throwing scan leaves the previous value.
                AddinSetting.CurrentUser.Write(AddinSettingConst.LastScanTime, DateTime.UtcNow.ToString("s"));
                return LastScanResult;
            }
        }

        /**
        * ScanAndFix 
        */
        public string ScanAndFix(string scanType)
        {
            using (new DisposeAction(() =>
            {
                LogUtil.Logger.Info(@"End to scan and fix");
                IsScaning = false;
            }))
            {
                LogUtil.Logger.Info(@"Begin to scan and fix");

                // Flag and timestamp handling match Scan, around the SDK's scan-and-fix call.
                LastScanResult = _objSmartCare.ScanandFix(scanType);
                AddinSetting.CurrentUser.Write(AddinSettingConst.LastScanTime, DateTime.UtcNow.ToString("s"));
                return LastScanResult;
            }
        }

        /**
         * Get scan fix summary
         */
        public string GetScanFixSummary(bool isLastScanFix)
        {

            // The guards are checked before the busy flag is raised. A rejected call therefore
            // throws without entering the using block and never clears a flag another caller set.
            if (_isfetchinghistory || _isgettingscanresult || _isgettingscanfixsummary)
            {
                throw new Exception("getting scan fix summary is already running");
            }

            if (IsScaning)
            {
                throw new Exception("A scan is already running");
            }

            if (_iscancelling)
            {
                throw new Exception("cancellation is already running");
            }

            Isgettingscanfixsummary = true;

            using (new DisposeAction(() =>
            {
                LogUtil.Logger.Info(@"End to fetch last scan fix summary");
                Isgettingscanfixsummary = false;
            }))
            {
                LogUtil.Logger.Info(@"Begin to fetch last scan and fix result");
                return _objSmartCare.GetScanFixSummary(isLastScanFix);
            }

        }

        /**
         * Cancel
         */
        public string CancelScan()
        {
            // A repeated cancel still detaches the progress handler before it throws.
            if (_iscancelling)
            {
                CancelSubscribeEvent();
                throw new Exception("Cancellation in process already");
            }

            using (new DisposeAction(() =>
            {
                LogUtil.Logger.Info(@"End to cancel scan");
                IsScaning = false;
                _iscancelling = false;
            }))
            {
                LogUtil.Logger.Info(@"Begin to cancel scan");

                // Progress is detached before the SDK cancel, so subscribers get no further
                // messages. On exit both IsScaning and the cancelling flag are lowered, which
                // releases WaitForScanToExit callers.
                CancelSubscribeEvent();

                return _objSmartCare.Cancel();
            }
        }

        public string GetHistory(HistoryRequest history)
        {

            // Same guards as GetScanFixSummary; the request's three fields go to the SDK
            // unchanged.
            if (_isfetchinghistory || _isgettingscanresult || _isgettingscanfixsummary)
            {
                throw new Exception("getting history data is already running");
            }

            if (IsScaning)
            {
                throw new Exception("A scan is already running");
            }
            if (_iscancelling)
            {
                throw new Exception("cancellation is already running");
            }

            IsFetchingHistory = true;

            using (new DisposeAction(() => {
                LogUtil.Logger.Info(@"End to fetch history");
                IsFetchingHistory = false;
            }))
            {
                LogUtil.Logger.Info(@"Begin to fetch history");

                return _objSmartCare.getHistory(history.DatefilterType, history.FromDate, history.ToDate);
            }
        }

        public string GetLastScanResult(string scantype)
        {

            // The guards and their exception texts mirror GetHistory, while the flag raised is
            // IsGetScanResult, which WaitForGetScanResult waits on.
            if (_isfetchinghistory || _isgettingscanresult || _isgettingscanfixsummary)
            {
                throw new Exception("getting history data is already running");
            }

            if (IsScaning)
            {
                throw new Exception("A scan is already running");
            }
            if (_iscancelling)
            {
                throw new Exception("cancellation is already running");
            }

            IsGetScanResult = true;

            using (new DisposeAction(() => {
                LogUtil.Logger.Info(@"End to get last scan result");
                IsGetScanResult = false;
            }))
            {
                LogUtil.Logger.Info(@"Begin to get last scan result");

                return _objSmartCare.getlastscanresult(scantype);
            }
        }

        public void createsp_activityxml(string filepath, string IsSmartPerformanceOpened, string hasfreepcscanran, string IsSubscribed)
        {

            // Builds an Activities root with IsSmartPerformanceOpened, HasUserRunFreePCScan and
            // IsSubscribed children in that order. Each child holds its argument text unchecked,
            // and the file is overwritten.
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlElemRoot = xmlDoc.CreateElement("Activities");
            xmlDoc.AppendChild(xmlElemRoot);

            //line 1:IsSmartPerformanceOpened
            XmlElement IsSmartPerformanceOpenedxmlElem = xmlDoc.CreateElement("IsSmartPerformanceOpened");
            XmlText IsSmartPerformanceOpenedxmlText = xmlDoc.CreateTextNode(IsSmartPerformanceOpened);
            xmlDoc.DocumentElement.AppendChild(IsSmartPerformanceOpenedxmlElem);
            // LastChild is the element appended just before, so the text lands inside it.
            xmlDoc.DocumentElement.LastChild.AppendChild(IsSmartPerformanceOpenedxmlText);

            //line 2:hasuserranfreepcscan
            XmlElement hasfreepcscanxmlElem = xmlDoc.CreateElement("HasUserRunFreePCScan");
            XmlText hasfreepcscanxmlText = xmlDoc.CreateTextNode(hasfreepcscanran);
            xmlDoc.DocumentElement.AppendChild(hasfreepcscanxmlElem);
            xmlDoc.DocumentElement.LastChild.AppendChild(hasfreepcscanxmlText);

            //line 3:IsSubscribed
            XmlElement IsSubscribedxmlElem = xmlDoc.CreateElement("IsSubscribed");
            XmlText IsSubscribedxmlText = xmlDoc.CreateTextNode(IsSubscribed);
            xmlDoc.DocumentElement.AppendChild(IsSubscribedxmlElem);
            xmlDoc.DocumentElement.LastChild.AppendChild(IsSubscribedxmlText);

            // The output carries an XML declaration and two-space indentation, and CloseOutput
            // lets the XmlWriter close the StreamWriter too.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = System.Text.Encoding.UTF8,
                ConformanceLevel = ConformanceLevel.Document,
                OmitXmlDeclaration = false,
                CloseOutput = true,
                Indent = true,
                IndentChars = "  ",
                NewLineHandling = NewLineHandling.Replace
            };

            using (var sw = File.CreateText(filepath))
            {
                using (var xw = XmlWriter.Create(sw, settings))
                {
                    xmlDoc.WriteContentTo(xw);
                    xw.Close();
                }
            }
        }

        public void write_activity(string filepath, string hasuserranfreepcscan, string issubscribed)
        {

            var xmlDoc = new XmlDocument();


            // A missing or malformed file makes the load throw to the caller.
            using (var sr = XmlReader.Create(filepath))
            {
                xmlDoc.Load(sr);
            }

            var hasuserranfreepcscanxmlnode = xmlDoc.DocumentElement?.SelectSingleNode("HasUserRunFreePCScan");

            // An element is rewritten only when it exists, its text differs, and the new value is
            // an accepted word: True or False here, InActive, Active or Expired below. The file is
            // saved after each change, so updating both elements saves it twice.
            if (hasuserranfreepcscanxmlnode != null && hasuserranfreepcscanxmlnode.InnerText != hasuserranfreepcscan)
            {
                if (hasuserranfreepcscan == "True" || hasuserranfreepcscan == "False")
                {
                    hasuserranfreepcscanxmlnode.InnerText = hasuserranfreepcscan;
                    xmlDoc.Save(filepath);
                }
            }
            var issubscribedxmlnode = xmlDoc.DocumentElement?.SelectSingleNode("IsSubscribed");

            if (issubscribedxmlnode != null && issubscribedxmlnode.InnerText != issubscribed)
            {
                if (issubscribed == "InActive" || issubscribed == "Active" || issubscribed == "Expired")
                {
                    issubscribedxmlnode.InnerText = issubscribed;
                    xmlDoc.Save(filepath);
                }
            }
               
        }

        public void WaitingForReadyToScan()
        {
            // Only an active scan is rejected. Pending reads are waited out in history,
            // scan-result, fix-summary order, and then IsScaning is raised, which resets the
            // scanning event.
            if (IsScaning)
            {
                throw new Exception("A scan is already running");
            }

            WaitForGetHistory();
            WaitForGetScanResult();
            _gettingScanFixSummaryEvent.Wait();
            IsScaning = true;
        }

        public void SubscribeEvent(EventHandler<string> progressEvent )
        {
            // Clearing first drops every earlier handler, so only the given delegate remains
            // subscribed.
            ProgressEvent = null; // 先清除之前的委托
            ProgressEvent += progressEvent;
        }

        public void CancelSubscribeEvent()
        {
            LogUtil.Logger.Info("Cancel subscribed progress event. Stop sending progress.");
            ProgressEvent = null;
        }

    }
}
