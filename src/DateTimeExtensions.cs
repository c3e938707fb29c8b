using System;
using Core.Shared.Interfaces.DateTimeZone;

public static class DateTimeExtensions
{
    /// <summary>
    /// MinValue in other means unset, so any date counts as smaller.
    /// </summary>
    public static bool IsSmallerThan(this DateTime dateTime, DateTime other) =>
        other == DateTime.MinValue || dateTime < other;

    /// <summary>
    /// MaxValue in other means unset, so any date counts as greater.
    /// </summary>
    public static bool IsGreaterThan(this DateTime dateTime, DateTime other) =>
        other == DateTime.MaxValue || dateTime > other;

    public static DateTime ToStartOfDay (this DateTime dateTime) => new DateTime(dateTime.Year, dateTime.Month, dateTime.Day);

    public static DateTime ToEndOfDay(this DateTime dateTime)
    {
        // The last representable day ends at MaxValue, because adding a day would overflow.
        if (dateTime.Date == DateTime.MaxValue.Date)
            return DateTime.MaxValue;

        var startOfNextDay = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day);
        startOfNextDay = startOfNextDay.AddDays (1);
        // One tick before the next midnight, e.g. 2:59:59.9999999 PM on the same date becomes
        // 11:59:59.9999999 PM.
        return startOfNextDay.AddTicks(-1);
    }

    public static TimeSpanUnit ToUnit(this TimeSpan timeSpan)
    {
        // Returns the largest unit the span reaches: under 1 second gives Milliseconds, 90
        // seconds gives Minutes, 2 days gives Days.
        if (Math.Abs(timeSpan.TotalSeconds) < 1)
            return TimeSpanUnit.Milliseconds;

        if (Math.Abs(timeSpan.TotalMinutes) < 1)
            return TimeSpanUnit.Seconds;

        if (Math.Abs(timeSpan.TotalHours) < 1)
            return TimeSpanUnit.Minutes;

        if (Math.Abs(timeSpan.TotalDays) < 1)
            return TimeSpanUnit.Hours;

        return TimeSpanUnit.Days;
    }
}
