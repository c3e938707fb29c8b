using System;

namespace Core.Shared.Interfaces.Log
{
    /// <summary>
    /// The process-wide writer behind every ILog.
    /// </summary>
    public interface ILogGenerator : ILog
    {
        Action LastLog { set; }
        void Initialize(string originator, string basePath, int fileSizeInMB, int nrOfFiles, bool keepLogFileOpen);
        void Terminate();
        IDisposable SuspendAndResume();
    }
}
