using System;
using System.Runtime.InteropServices;
using System.Threading;
using Core.Shared.Interfaces.Log;

namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// ILog implementation that writes each entry to the debug output. Every method hands back the
    /// timestamp it was given, so callers such as BeginEnd still get a valid start time.
    /// </summary>
    public sealed class DebugLog : ILog
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern void OutputDebugString(string message);

        /// <summary>
        /// Writes "[ClassName] (T:threadId) message", the form DebugLogViewerModel decodes, with
        /// the severity mark (">>" error, "&lt;&lt;" fatal) before the message. The return value is
        /// always the input timestamp unchanged.
        /// </summary>
        private static DateTime DebugWriteLine(DateTime timeStampInUTC, string message, string className = default, string severityMark = "")
        {
            OutputDebugString($"[{className ?? Constants.Unknown}] (T:{Thread.CurrentThread.ManagedThreadId}) {severityMark}{message}");
            return timeStampInUTC;
        }

        public DateTime Info(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message, className);
        }

        public DateTime Warning(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message, className);
        }

        public DateTime Error(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message, className, ">>");
        }

        public DateTime Fatal(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message, className, "<<");
        }

        public DateTime Begin(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message, className);
        }

        public DateTime End(DateTime timeStampInUTC, string message, string className = default, Audience audience = Audience.Program)
        {
            return DebugWriteLine(timeStampInUTC, message, className);
        }
    }
}
