namespace ExcelMarketFeedLib.Utils
{
    public static class DateTimeUtils
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC as a UTC DateTime.
        /// </summary>
        public static DateTime FromEpochTime(long seconds) => Epoch.AddSeconds(seconds);
    }
}
