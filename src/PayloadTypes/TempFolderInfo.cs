namespace Evritra.Vantage.SmartPerformanceAddin.PayloadTypes
{
    using Newtonsoft.Json;

    /// <summary>
    /// Temporary file directory and space
    /// </summary>
    public class TempFolderInfo
    {
        /// <summary>
        /// Temporary file directory 
        /// </summary>
        [JsonProperty("path")]
        public string Path { get; set; }


        /// <summary>
        /// Storage space.
        /// </summary>
        [JsonProperty("size")]
        public long Size { get; set; }
    }
}
