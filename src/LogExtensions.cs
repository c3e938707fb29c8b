/*
 * Shorthands over ILog that take only a message. Each Write call stamps the entry with
 * HighResolutionDateTime.NowInUTC, passes null as the third argument and Audience.Application, and
 * returns the DateTime the log call yields. The WriteBeginWithEnd pair instead returns a BeginEnd
 * disposable built from the log and message.
 */
using System;
using Core.Shared.Interfaces.Log;
using Core.Shared.Utilities.DateTimeZone;
using Core.Shared.Utilities.Log;

public static class LogExtensions
{
    public static DateTime WriteInfo(this ILog log, string message)
    {
        return log.Info(HighResolutionDateTime.NowInUTC, message, null, Audience.Application);
    }

    public static DateTime WriteWarning(this ILog log, string message)
    {
        return log.Warning(HighResolutionDateTime.NowInUTC, message, null, Audience.Application);
    }

    public static DateTime WriteError(this ILog log, string message)
    {
        return log.Error(HighResolutionDateTime.NowInUTC, message, null, Audience.Application);
    }

    public static DateTime WriteBegin(this ILog log, string message)
    {
        return log.Begin(HighResolutionDateTime.NowInUTC, message, null, Audience.Application);
    }

    public static IDisposable WriteBeginWithEnd(this ILog log, string message)
    {
        return new BeginEnd(log, message, null);
    }

    /// <summary>
    /// The callback, which takes a TimeSpan and returns text, goes to BeginEnd; the other overload
    /// passes null.
    /// </summary>
    public static IDisposable WriteBeginWithEnd(this ILog log,
        Func<TimeSpan, string> additionalMessageBasedOnPerformance, string message)
    {
        return new BeginEnd(log, message, additionalMessageBasedOnPerformance);
    }

    public static DateTime WriteEnd(this ILog log, string message)
    {
        return log.End(HighResolutionDateTime.NowInUTC, message, null, Audience.Application);
    }
}
