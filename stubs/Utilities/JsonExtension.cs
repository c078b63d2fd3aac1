// Stand-in for the Vantage service framework (not available here): JSON helpers on any object.
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities
{
    public static class JsonExtension
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string ToIntentedJson(this object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }
    }
}
