namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// How log files write time. The comma between date and time is also the column separator, and
    /// the time without zone is a fixed-width prefix of the time with zone.
    /// </summary>
    public static class LogModelConstants
    {
        public const string LogDateFormat = "yyyy-MM-dd";
        public const string LogTimeFormatWithoutTimeZone = "HH:mm:ss.fffffff";
        public const string LogTimeFormatWithTimeZone = LogTimeFormatWithoutTimeZone + "zzz";
        public const string LogTimeStampFormatWithoutTimeZone = LogDateFormat + "," + LogTimeFormatWithoutTimeZone;
        public const string LogTimeStampFormatWithTimeZone = LogDateFormat + "," + LogTimeFormatWithTimeZone;
    }
}
