using System;
using Core.Shared.Interfaces.Log;

namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// ILog implementation that writes nothing. Every method hands back the timestamp it was given,
    /// so callers such as BeginEnd still get a valid start time.
    /// </summary>
    public sealed class DebugLog : ILog
    {
        /// <summary>
        /// The message is ignored, and the return value is always the input timestamp unchanged.
        /// </summary>
        private static DateTime DebugWriteLine(DateTime timeStampInUTC, string message)
        {
            return timeStampInUTC;
        }

        public DateTime Info(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message);
        }

        public DateTime Warning(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message);
        }

        public DateTime Error(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message);
        }

        public DateTime Fatal(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message);
        }

        public DateTime Begin(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message);
        }

        public DateTime End(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message);
        }
    }
}
