/*
 * Represents one log entry. File name, originator, class name and category are kept as indexes
 * into the shared static LogModelCache: setters add the string to the cache and keep the returned
 * index, getters look it up again. Multi-line messages are assembled with AppendMessage and
 * FinalizeMessage. Equality and hashing use only the file name index and the timestamp, so two
 * entries from the same file at the same instant compare equal whatever their messages.
 */
using System;
using System.Text;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Models;
using Core.Shared.Interfaces.MVVM;

namespace Core.Shared.Utilities.Log
{
    public class LogModel : MVVM.NotifyPropertyChangedBase, ILogModel
    {
        /// <summary>
        /// Set by a viewer's StartAsync to the cache it is handed. When this is null, the name
        /// getters return an empty string, but the setters throw.
        /// </summary>
        public static ILogModelCache LogModelCache { get; set; }

        /// <summary>
        /// Holds message parts while an entry is being assembled; null when nothing is pending.
        /// </summary>
        private StringBuilder TempMessage { get; set; }

        IRaiseNotifyPropertyChanged ILogModel.RaiseNotifyPropertyChangedItf => base.RaiseNotifyPropertyChangedItf;

        /// <summary>
        /// TimeStamp and FileNameIndex are set only by the two-argument constructor; the
        /// parameterless one leaves them at DateTime.MinValue and 0.
        /// </summary>
        public DateTime TimeStamp { get; }

        public int Index { get; set; }

        public bool Flagged { get; set; }

        public int FileNameIndex { get; }

        public string FileName => LogModelCache?.FileNames.Get(FileNameIndex) ?? string.Empty;

        public int OriginatorIndex { get; private set; }

        public string Originator
        {
            get => LogModelCache?.Originators.Get(OriginatorIndex) ?? string.Empty;

            set => OriginatorIndex = LogModelCache.Originators.Add(value);
        }

        public int ClassNameIndex { get; private set; }

        public string ClassName
        {
            get => LogModelCache?.ClassNames.Get(ClassNameIndex) ?? string.Empty;

            set => ClassNameIndex = LogModelCache.ClassNames.Add(value);
        }

        public int CategoryIndex { get; private set; }

        public string Category
        {
            get => LogModelCache?.Categories.Get(CategoryIndex) ?? string.Empty;

            set => CategoryIndex = LogModelCache.Categories.Add(value);
        }

        public Audience Audience { get; set; }

        public Severity Severity { get; set; }

        public int ProcessId { get; set; }

        public int ThreadId { get; set; }

        public virtual string Message { get; protected set; }

        bool ILogModel.IsEmpty => base.IsEmpty;

        public LogModel()
        { }

        public LogModel(int fileNameIndex, DateTime timeStamp)
        {
            FileNameIndex = fileNameIndex;
            TimeStamp = timeStamp;
        }

        public void AppendMessage(string message, bool finalize)
        {
            // A single part that is finalized at once goes straight to Message without creating a
            // builder.
            if (TempMessage == default & finalize)
            {
                Message = message;

                return;
            }

            TempMessage = TempMessage ?? new StringBuilder();
            // Parts are joined with newlines; for example AppendMessage("a", false) then
            // AppendMessage("b", true) gives "a", a newline, then "b".
            if (TempMessage.Length > 0)
            {
                TempMessage.AppendLine();
            }

            TempMessage.Append(message);

            if (finalize)
            {
                FinalizeMessage();
            }
        }

        public void FinalizeMessage()
        {
            // With nothing pending, Message keeps its current value.
            if (TempMessage == default || TempMessage.Length == 0)
            {
                return;
            }

            Message = TempMessage.ToString();
            TempMessage.Clear();
            // The builder is dropped so the next single finalized part takes the direct path
            // again.
            TempMessage = default;
        }

        public override string ToString()
        {
            return ((ILogModel)this).ConvertToString();
        }

        public string ToString(params string[] properties)
        {
            return ((ILogModel)this).ConvertToString(properties);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(FileNameIndex, TimeStamp);
        }

        public bool Equals(ILogModel other)
        {
            if (other is null)
            {
                return false;
            }

            // Message, severity and the other fields play no part in equality.
            return FileNameIndex == other.FileNameIndex && TimeStamp == other.TimeStamp;
        }

        public override bool Equals(object obj)
        {
            return obj is ILogModel other && Equals(other);
        }

        public static bool operator ==(LogModel first, LogModel second)
        {
            // Two null references compare equal; null and an instance compare unequal.
            if (first is null)
            {
                return second is null;
            }

            return first.Equals(second);
        }

        public static bool operator !=(LogModel first, LogModel second)
        {
            if (first is null)
            {
                return !(second is null);
            }

            return !first.Equals(second);
        }
    }
}
