namespace Evritra.Vantage.SmartPerformanceAddin
{
    using System.Globalization;

    /// <summary>
    /// Formatting helpers.
    /// </summary>
    public static class Ext
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>
        /// A size for people to read: "512 B", "1.5 MB".
        /// </summary>
        public static string ToPrettySize(ulong bytes)
        {
            double size = bytes;
            int unit = 0;
            // Divide while at least 1024 to pick the unit; the bound keeps the index inside Units,
            // and ulong never exceeds 16 EB.
            while (size >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            // At most one decimal, with a dot in any culture: 1536 gives "1.5 KB" and 1023 gives
            // "1023 B".
            return size.ToString("0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
        }
    }
}
