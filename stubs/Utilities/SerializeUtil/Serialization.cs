// Stand-in for the Vantage service framework (not available here): base of the JSON payload types.
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public class Serialization<T>
    {
        public static T FromJson(string json)
        {
            return string.IsNullOrEmpty(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }
    }
}
