using System;

namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// A log entry that stores its message as a byte array, converting with ToByteString when set
    /// and with FromByteString each time it is read.
    /// </summary>
    public sealed class LogModelUTF8Message : LogModel
    {
        private byte[] RawMessage { get; set; }

        public override string Message
        {
            get => RawMessage.FromByteString();
            protected set => RawMessage = value.ToByteString();
        }

        public LogModelUTF8Message() : base() { }

        public LogModelUTF8Message(int fileNameIndex, DateTime timeStamp) : base(fileNameIndex, timeStamp) { }
    }
}
