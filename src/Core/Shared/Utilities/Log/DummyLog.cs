/*
 * A do-nothing ILog implementation: each of its six methods ignores the message, class name and
 * audience, and returns the timestamp it was given unchanged. Code that keeps the returned time as
 * the moment of logging therefore sees no shift, while nothing is written anywhere.
 */
namespace Core.Shared.Utilities.Log
{
    using System;

    using Core.Shared.Interfaces.Log;

    public sealed class DummyLog : ILog
    {
        DateTime ILog.Info(DateTime timeStampInUTC, string message, string className, Audience audience)
        {
            return timeStampInUTC;
        }

        DateTime ILog.Warning(DateTime timeStampInUTC, string message, string className, Audience audience)
        {
            return timeStampInUTC;
        }

        DateTime ILog.Error(DateTime timeStampInUTC, string message, string className, Audience audience)
        {
            return timeStampInUTC;
        }

        DateTime ILog.Fatal(DateTime timeStampInUTC, string message, string className, Audience audience)
        {
            return timeStampInUTC;
        }

        DateTime ILog.Begin(DateTime timeStampInUTC, string message, string className, Audience audience)
        {
            return timeStampInUTC;
        }

        DateTime ILog.End(DateTime timeStampInUTC, string message, string className, Audience audience)
        {
            return timeStampInUTC;
        }
    }
}
