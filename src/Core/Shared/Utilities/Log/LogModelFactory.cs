using System;
using Core.Shared.Interfaces.Log;

namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// Creates every log entry as a LogModelUTF8Message, which keeps its message as a byte array.
    /// </summary>
    public sealed class LogModelFactory : ILogModelFactory
    {
        ILogModel ILogModelFactory.CreateLogModel(int fileNameIndex, DateTime timeStamp)
        {
            return new LogModelUTF8Message(fileNameIndex, timeStamp);
        }
    }
}
