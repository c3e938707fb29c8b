/*
 * Declares a reader that is started with a shared lookup cache, an entry factory and folders. It
 * then returns what it has read as LogFilesDetails, and a caller can add files, refresh, preview,
 * reset or stop it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Progress;

namespace Core.Shared.Interfaces.Log
{
    /// <summary>
    /// Reads one format of log files and follows them as they grow.
    /// </summary>
    public interface ILogViewerModel
    {
        string Id { get; }
        string Description { get; }
        string SupportedExtension { get; }
        bool CanReturnActiveFiles { get; }
        bool DelayedStart { get; }
        bool Started { get; }
        bool IsFileCompatible(string fileName);
        /// <summary>
        /// The cache and factory are shared with the caller, and setProgress receives progress
        /// reports during the first read.
        /// </summary>
        Task<LogFilesDetails> StartAsync(ILogModelCache logModelCache, ILogModelFactory logModelFactory, ICollection<string> logFolders, string tempDirectory, Action<ProgressDetails> setProgress);
        Task StopAsync();
        /// <summary>
        /// The cancel callback lets a long read stop early.
        /// </summary>
        Task<LogFilesDetails> AddLogFilesAsync(ICollection<string> fileNames, Action<ProgressDetails> setProgress, Func<bool> cancel, bool skipCompatibilityCheck = false);
        Task<LogFilesDetails> RefreshAsync(Func<bool> cancel);
        Task UnwatchFileAsync(string fileName);
        /// <summary>
        /// The result is a Result, so a failed preview carries a message instead of throwing.
        /// </summary>
        Result<LogPreviewModel> GetPreview(string fileName, Func<bool> cancel);
        Task ResetAsync();
        Task DeleteLogFilesAsync();
        Task<ICollection<string>> GetActiveLogFilesAsync();
        Task ConsolidateDetailsAsync(ICollection<LogFileDetails> logFileDetails);
    }
}
