/*
 * Units for a time span, from Milliseconds, the default value, up to Days.
 */
namespace Core.Shared.Interfaces.DateTimeZone
{
    public enum TimeSpanUnit
    {
        Milliseconds,
        Seconds,
        Minutes,
        Hours,
        Days
    }
}
