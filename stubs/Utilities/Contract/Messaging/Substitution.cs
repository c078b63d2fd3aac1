// Stand-in for the Vantage service framework (not available here): a value put into a queued message.
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract.Messaging
{
    public class Substitution
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
