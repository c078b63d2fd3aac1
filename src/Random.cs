namespace Evritra.Vantage.SmartPerformanceAddin
{
    /// <summary>
    /// Random numbers for the scheduled tasks' times.
    /// </summary>
    public static class Random
    {
        /// <summary>
        /// A number from min up to, but not including, max.
        /// </summary>
        public static int GetRandomNumber(int min, int max)
        {
            return System.Random.Shared.Next(min, max);
        }
    }
}
