/*
 * Each method takes a UTC timestamp, an optional class name and an audience that defaults to
 * Program. It returns the timestamp the entry was recorded with.
 */
using System;

namespace Core.Shared.Interfaces.Log
{
    /// <summary>
    /// Records an entry and returns the timestamp it was recorded with.
    /// </summary>
    public interface ILog
    {
        DateTime Info(DateTime timeStampInUTC, string message, string className = null, Audience audience = Audience.Program);
        DateTime Warning(DateTime timeStampInUTC, string message, string className = null, Audience audience = Audience.Program);
        DateTime Error(DateTime timeStampInUTC, string message, string className = null, Audience audience = Audience.Program);
        DateTime Fatal(DateTime timeStampInUTC, string message, string className = null, Audience audience = Audience.Program);
        /// <summary>
        /// Begin and End match the Severity values of the same names.
        /// </summary>
        DateTime Begin(DateTime timeStampInUTC, string message, string className = null, Audience audience = Audience.Program);
        DateTime End(DateTime timeStampInUTC, string message, string className = null, Audience audience = Audience.Program);
    }
}
