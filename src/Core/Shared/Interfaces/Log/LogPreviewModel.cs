/*
 * Holds an immutable summary of one log file, computed by its producer. Its text comes from a
 * describe function that the producer supplies.
 */
using System;

namespace Core.Shared.Interfaces.Log
{
    /// <summary>
    /// A summary of one log file: its time range and how many entries, warnings, errors and fatals
    /// it holds.
    /// </summary>
    public class LogPreviewModel : Empty
    {
        /// <summary>
        /// Kept private and run on demand, so Description reflects the values held by this
        /// instance.
        /// </summary>
        private Func<LogPreviewModel, string> Describe { get; }

        public DateTime FirstLogging { get; }
        public DateTime LastLogging { get; }
        public int NrOfLogModels { get; }
        public int NrOfWarnings { get; }
        public int NrOfErrors { get; }
        public int NrOfFatals { get; }
        /// <summary>
        /// Without a describe function, Description is an empty string, never null.
        /// </summary>
        public string Description => Describe?.Invoke(this) ?? string.Empty;

        /// <summary>
        /// Empty&lt;T&gt; requires a parameterless constructor; it leaves every count at 0 and
        /// Describe null.
        /// </summary>
        public LogPreviewModel()
        {
        }

        public LogPreviewModel(DateTime firstLogging, DateTime lastLogging, int nrOfLogModels, int nrOfWarnings, int nrOfErrors, int nrOfFatals,
            Func<LogPreviewModel, string> describe)
        {
            FirstLogging = firstLogging;
            LastLogging = lastLogging;
            NrOfLogModels = nrOfLogModels;
            NrOfWarnings = nrOfWarnings;
            NrOfErrors = nrOfErrors;
            NrOfFatals = nrOfFatals;
            Describe = describe;
        }
    }
}
