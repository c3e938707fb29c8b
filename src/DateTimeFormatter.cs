using System;
using Core.Shared.Utilities.Formatters;

public static class DateTimeFormatter
{
    /// <summary>
    /// To avoid cultural issues, manually format the datetime in the format you need.
    /// </summary>
    /// <param name="prefix">If not empty, sets a prefix like: 'Last modified: '</param>
    public static string Format(this DateTime dateTime, string prefix = "", DateTimeFormatOptions options = DateTimeFormatOptions.Unknown)
    {
        // The date part still follows the current culture's short date pattern; only the time part
        // is fixed.
        var datePart = dateTime.ToShortDateString();
        if (!string.IsNullOrEmpty(prefix))
            prefix = prefix + ": ";

        string timePart;
        switch (options)
        {
            case DateTimeFormatOptions.ShowSeconds:
                // HH is the 24-hour clock, so 14:05:09 stays "14:05:09" and never becomes an AM/PM
                // form.
                timePart = dateTime.ToString("HH:mm:ss");
                break;
            case DateTimeFormatOptions.ShowMilliseconds:
                // Seven f digits print ticks, e.g. "14:05:09.1234567", not just milliseconds.
                timePart = dateTime.ToString("HH:mm:ss.fffffff");
                break;
            case DateTimeFormatOptions.Unknown:
            default:
                timePart = dateTime.ToString("HH:mm");
                break;
        }

        return $"{prefix}{datePart} {timePart}";
    }
}
