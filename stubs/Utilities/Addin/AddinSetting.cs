// Stand-in for the Vantage service framework (not available here): the current user's add-in settings,
// kept as JSON in AddinSettings.json under the configuration root, so they last from one start to the next.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Addin
{
    public class AddinSetting
    {
        private static readonly object FileLock = new object();

        public static AddinSetting CurrentUser { get; } = new AddinSetting();

        private static string FilePath => VantageConfigUtil.ConfigurationRoot + "AddinSettings.json";

        public string Read(string key)
        {
            lock (FileLock)
            {
                return Load().TryGetValue(key, out string value) ? value : null;
            }
        }

        public void Write(string key, string value)
        {
            lock (FileLock)
            {
                Dictionary<string, string> settings = Load();
                settings[key] = value;
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
        }

        private static Dictionary<string, string> Load()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }
    }
}
