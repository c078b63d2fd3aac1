// Stand-in for the Vantage service framework (not available here): where add-ins keep their data.
// VANTAGE_CONFIG_ROOT names the folder; by default ~/.vantage/ of the current user.
using System;
using System.IO;

namespace Evritra.VantageService.Utilities.Addin
{
    public static class VantageConfigUtil
    {
        public static string ConfigurationRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("VANTAGE_CONFIG_ROOT");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vantage");
                }

                Directory.CreateDirectory(root);
                return root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            }
        }
    }
}
