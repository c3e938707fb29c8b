/*
 * Turns a TimeSpan into text in two ways. Format prints the total in one unit picked by ToUnit.
 * FormatAsTimeStamp splits the span into days, hours, minutes, seconds and ticks and omits leading
 * zero parts.
 */
using System;
using System.Text;
using Core.Shared.Interfaces.DateTimeZone;
using Core.Shared.Translations;

public static class TimeSpanFormatter
{
    public static string Format(this TimeSpan timeSpan)
    {
        // Zero is handled before ToUnit; any unit outside the five cases throws.
        if (timeSpan.Ticks == 0) return $"0 {Strings.string_MilliSecondsAbbrevation}";
        switch (timeSpan.ToUnit())
        {
            case TimeSpanUnit.Milliseconds:
                return $"{timeSpan.TotalMilliseconds:N4} {Strings.string_MilliSecondsAbbrevation}";
            case TimeSpanUnit.Seconds:
                return $"{timeSpan.TotalSeconds:N2} {Strings.string_Seconds}";
            case TimeSpanUnit.Minutes:
                return $"{timeSpan.TotalMinutes:N2} {Strings.string_Minutes}";
            case TimeSpanUnit.Hours:
                return $"{timeSpan.TotalHours:N2} {Strings.string_Hours}";
            case TimeSpanUnit.Days:
                return $"{timeSpan.TotalDays:N2} {Strings.string_Days}";
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public static string FormatAsTimeStamp(this TimeSpan timeSpan)
    {
        StringBuilder stringBuilder = new StringBuilder();
        // Division and remainder keep the span's sign, so both are negated for negative spans:
        // -1.5 days gives days 1 and 12 hours of ticks, and the minus is written once.
        int days = (int) (timeSpan.Ticks / TimeSpan.TicksPerDay);
        long ticks = timeSpan.Ticks % TimeSpan.TicksPerDay;
        if (timeSpan.Ticks < 0)
        {
            days = -days;
            ticks = -ticks;
        }

        int hours = (int) (ticks / TimeSpan.TicksPerHour % 24);
        int minutes =
            (int) (ticks / TimeSpan.TicksPerMinute % 60);
        int seconds =
            (int) (ticks / TimeSpan.TicksPerSecond % 60);
        long fraction = ticks % TimeSpan.TicksPerSecond;

        if (timeSpan.Ticks < 0) stringBuilder.Append("-");
        bool doAddColon = false;
        // Once a part is written, each smaller one follows padded to two digits: 3.5 s gives
        // "3.5000000", and 1 h 2 min 3.5 s gives "1:02:03.5000000".
        if (days > 0)
        {
            stringBuilder.Append($"{days}.");
            doAddColon = true;
        }

        if (doAddColon || hours > 0)
        {
            stringBuilder.Append(doAddColon ? $"{hours:D2}:" : $"{hours}:");
            doAddColon = true;
        }

        if (doAddColon || minutes > 0)
        {
            stringBuilder.Append(
                doAddColon ? $"{minutes:D2}:" : $"{minutes}:");
            doAddColon = true;
        }

        stringBuilder.Append(doAddColon ? $"{seconds:D2}." : $"{seconds}.");

        // The fraction is in 100-ns ticks and is always seven digits.
        stringBuilder.Append($"{fraction:D7}");

        return stringBuilder.ToString();
    }
}
