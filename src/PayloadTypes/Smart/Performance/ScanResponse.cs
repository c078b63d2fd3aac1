namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes.Smart.Performance
{
    using Newtonsoft.Json;
    using Evritra.VantageService.Utilities.SerializeUtil;

    /// <summary>
    /// Response refer to scanning result
    /// </summary>
    public class ScanResponse : Serialization<ScanResponse>
    {
        /// <summary>
        /// Gets or sets scanning status information.
        /// </summary>
        public Status status { get; set; }

        /// <summary>
        /// Gets or sets scanning result, including boost, secure and tune.
        /// </summary>
        public Result result { get; set; }

        /// <summary>
        /// Get or set the score of PC health
        /// </summary>
        public int rating { get; set; }

        /// <summary>
        /// Get or set the percentage of scanning.
        /// </summary>
        public int percentage { get; set; }

        /// <summary>
        /// Constructor to initiate.
        /// </summary>
        public ScanResponse()
        {
            // Both are created here so they are not null when the JSON omits them; an explicit
            // null in the payload can still replace them.
            this.result = new Result();
            this.status = new Status();
        }
    }

    public class Status
    {
        public int category { get; set; }

        public int subcategory { get; set; }

        /// <summary>
        /// The only string field here, so it stays null unless supplied, while the int fields
        /// default to 0.
        /// </summary>
        public string final { get; set; }
    }

    public class Result
    {
        public int tune { get; set; }

        public int boost { get; set; }

        public int secure { get; set; }

    }
}
