using System;
using Core.Shared.Interfaces.MVVM;

namespace Core.Shared.Interfaces.Log
{
    /// <summary>
    /// One log entry as a viewer reads it.
    /// </summary>
    public interface ILogModel
    {
        DateTime TimeStamp { get; }
        int Index { get; set; }
        bool Flagged { get; }
        int FileNameIndex { get; }
        string FileName { get; }
        string Originator { get; set; }
        string ClassName { get; set; }
        string Category { get; set; }
        Audience Audience { get; set; }
        Severity Severity { get; set; }
        int ProcessId { get; set; }
        int ThreadId { get; set; }
        string Message { get; }
        bool IsEmpty { get; }
        IRaiseNotifyPropertyChanged RaiseNotifyPropertyChangedItf { get; }

        /// <summary>
        /// Adds a line to the message; the message is updated when finalize is true or at
        /// FinalizeMessage.
        /// </summary>
        void AppendMessage(string message, bool finalize = false);
        void FinalizeMessage();

        /// <summary>
        /// The entry as one line holding the given properties, or all of them when none is given.
        /// </summary>
        string ToString(params string[] properties);
    }
}
