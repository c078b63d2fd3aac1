// Stand-in for the Vantage service framework (not available here): a message for the messaging service's queue.
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Contract.Messaging
{
    public class MessageQueueRequest
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("associatedApp")]
        public string AssociatedApp { get; set; }

        [JsonProperty("requestingComponent")]
        public string RequestingComponent { get; set; }

        [JsonProperty("resources")]
        public Substitution[] Resources { get; set; }
    }
}
