/*
 * Creates a log entry for a file index and a timestamp.
 */
using System;

namespace Core.Shared.Interfaces.Log
{
    public interface ILogModelFactory
    {
        ILogModel CreateLogModel(int fileNameIndex, DateTime timeStamp);
    }
}
