// Stand-in for the Vantage service framework (not available here): this machine's identity.
using System.IO;
using Evritra.VantageService.Utilities.Addin;

namespace Evritra.VantageService.Utilities
{
    public static class ServiceTagsAgent
    {
        public static void GetServiceTag(out string serialNumber, out string mtm)
        {
            serialNumber = ReadMachineInfo("product_serial");
            mtm = ReadMachineInfo("product_name");
        }

        /// <summary>
        /// True unless a non-production configuration file is found under the configuration root.
        /// </summary>
        public static bool IsProduction()
        {
            return !File.Exists(VantageConfigUtil.ConfigurationRoot + "Vantage.NonProduction.config");
        }

        private static string ReadMachineInfo(string name)
        {
            try
            {
                return File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
            }
            catch (IOException)
            {
                return string.Empty;
            }
            catch (System.UnauthorizedAccessException)
            {
                return string.Empty;
            }
        }
    }
}
