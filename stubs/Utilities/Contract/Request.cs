// Stand-in for the Vantage service framework (not available here): a request to an add-in.
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract
{
    public class Request
    {
        [JsonProperty("contract")]
        public string Contract { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("payload")]
        public string Payload { get; set; }
    }
}
