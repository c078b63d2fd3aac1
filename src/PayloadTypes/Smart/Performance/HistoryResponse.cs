/*
 * Data shapes for scan history: a summary of per-category counts with the latest scan time, and a
 * list of individual scan results that each carry their own counts.
 */
namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    #region Namespaces

    using Newtonsoft.Json;
    using System.Collections.Generic;
    using Evritra.VantageService.Utilities.SerializeUtil;

    #endregion

    /// <summary>
    /// Response refer Scanning history
    /// </summary>
    public class HistoryResponse : Serialization<HistoryResponse>
    {
        public int Tune { get; set; }

        public int Boost { get; set; }

        public int Secure { get; set; }

        /// <summary>
        /// These lower-case properties have no JsonProperty attribute renaming them, so they
        /// serialize under their own names.
        /// </summary>
        public string recentscantime { get; set; }
        
        public List<LastScanResult> last_scan_results { get; set; }
    }

    public class LastScanResult
    {
        public string scanruntime { get; set; }
        public string type { get; set; }
        public int fixcount { get; set; }
        public string status { get; set; }

        public int Tune { get; set; }

        public int Boost { get; set; }

        public int Secure { get; set; }

    }
}
