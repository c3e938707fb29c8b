/*
 * Base class for log viewers. Each ILogViewerModel call except GetPreview is wrapped in
 * Dispatcher.PostAsync and forwarded to the matching abstract method that a subclass implements.
 * StartAsync stores the cache, factory, folders and temp directory before calling Start, so
 * CreateLogModel, which uses LogModelFactory, depends on StartAsync having run. Parsed lines pass
 * through Split and then into LogModelUtils with CreateLogModel or CreatePreviewLogModel as the
 * entry builder. ActiveLogModelsCounter is keyed by the concrete type's name.
 */
namespace Core.Shared.Utilities.Log
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Core.Shared.Interfaces.Dispatchers;
    using Core.Shared.Interfaces.Dispose;
    using Core.Shared.Interfaces.Log;
    using Core.Shared.Interfaces.Progress;
    using Utilities.Dispatchers;
    using Utilities.Dispose;
    using Utilities.Generics;
    using DateTimeZone;
    using Core.Shared.Interfaces.Generics;

    public abstract class LogViewerModelBase : DisposableObjectBase, ILogViewerModel
    {
        /// <summary>
        /// Every split column is cut to at most this many characters.
        /// </summary>
        private int MaxColumnSize { get; }

        protected string Id { get; }

        protected LogViewerModelDetails Details { get; }

        protected CompositeCounter ActiveLogModelsCounter { get; }

        protected List<string> LogFolders { get; } = new List<string>();

        protected bool IgnoreTimeZone { get; }

        protected IDispatcher Dispatcher { get; }

        protected ILogModelCache LogModelCache { get; private set; }

        protected ILogModelFactory LogModelFactory { get; private set; }

        protected string TempDirectory { get; private set; }

        protected abstract bool Started { get; set; }

        protected LogViewerModelBase(
            IDisposeStack disposeStack,
            string parentId,
            LogViewerModelDetails details,
            CompositeCounter activeLogModelsCounter,
            int maxColumnSize,
            bool ignoreTimeZone)
            : base(disposeStack)
        {
            Details = details;
            ActiveLogModelsCounter = activeLogModelsCounter;
            // Clears this viewer type's count in the shared counter before any entries are
            // created.
            ActiveLogModelsCounter.Reset(GetType().Name);
            MaxColumnSize = maxColumnSize;
            IgnoreTimeZone = ignoreTimeZone;
            // Combining the type name with the parent id gives each viewer instance its own
            // dispatcher name.
            Id = GetType().Name + parentId;
            Dispatcher = new Dispatcher(DisposeStack, Id, Id + " " + Details.Description, ApartmentState.MTA, false, false);
            // Disposal also runs Stop through the dispose stack.
            DisposeStack.Push(new DisposableAction(() => { Stop(); }));
        }

        protected IList<string> Split(string logLine)
        {
            // Left is applied before Trim, so leading spaces count toward the limit. Example: with
            // a comma separator and MaxColumnSize 3, "abcd, ef" gives ["abc", "ef"].
            return logLine.Split(Details.LogMessageSplitCharacter).Select(x => x.Left(MaxColumnSize).Trim()).ToList();
        }

        /// <summary>
        /// Preview entries bypass both the counter and the factory.
        /// </summary>
        protected ILogModel CreatePreviewLogModel((int fileNameIndex, DateTime timeStamp) args)
        {
            return new LogModel(args.fileNameIndex, args.timeStamp);
        }

        protected ILogModel CreateLogModel((int fileNameIndex, DateTime timeStamp) args)
        {
            // When Increment refuses, a FallbackLogModel is returned. It is stamped with the
            // current time instead of the parsed timestamp.
            return ActiveLogModelsCounter.Increment(GetType().Name)
                       ? LogModelFactory.CreateLogModel(args.fileNameIndex, args.timeStamp)
                       : new FallbackLogModel(args.fileNameIndex, HighResolutionDateTime.Now);
        }

        /// <summary>
        /// Keeps timestamps strictly increasing within one file and updates LastTimeStamp as it
        /// goes. Example: if LastTimeStamp is T and the next line is also at T, the line gets T
        /// plus one tick.
        /// </summary>
        protected static DateTime GetUniqueTimeStamp(LogFileDetails logFileDetails, DateTime timeStamp)
        {
            if (timeStamp <= logFileDetails.LastTimeStamp)
            {
                timeStamp = logFileDetails.LastTimeStamp.AddTicks(1);
            }

            logFileDetails.LastTimeStamp = timeStamp;

            return timeStamp;
        }

        string ILogViewerModel.Id => Id;

        string ILogViewerModel.Description => Details.Description;

        string ILogViewerModel.SupportedExtension => Details.SupportedExtension;

        bool ILogViewerModel.CanReturnActiveFiles => Details.CanReturnActiveFiles;

        bool ILogViewerModel.DelayedStart => Details.DelayedStart;

        bool ILogViewerModel.Started => Started;

        bool ILogViewerModel.IsFileCompatible(string fileName) => IsFileCompatible(fileName);

        Task<LogFilesDetails> ILogViewerModel.StartAsync(ILogModelCache logModelCache, ILogModelFactory logModelFactory, ICollection<string> logFolders, string tempDirectory, Action<ProgressDetails> setProgress)
        {
            return Dispatcher.PostAsync(() =>
                                        {
                                            // All state is assigned inside the posted work
                                            // together with Start, rather than on the calling
                                            // thread.
                                            LogModelCache = logModelCache;
                                            // The entries read their names from the static cache,
                                            // so it is the one the viewer is handed.
                                            LogModel.LogModelCache = logModelCache;
                                            LogModelFactory = logModelFactory;
                                            // Clearing first means a repeated start replaces the
                                            // folder list instead of adding to it.
                                            LogFolders.Clear();
                                            LogFolders.AddRange(logFolders);
                                            TempDirectory = tempDirectory;
                                            return Start(setProgress);
                                        });
        }

        Task ILogViewerModel.StopAsync()
        {
            return Dispatcher.PostAsync(Stop);
        }

        Task<LogFilesDetails> ILogViewerModel.AddLogFilesAsync(ICollection<string> fileNames, Action<ProgressDetails> setProgress, Func<bool> cancel, bool skipCompatibilityCheck)
        {
            return Dispatcher.PostAsync(() => { return AddLogFiles(fileNames, setProgress, cancel, skipCompatibilityCheck); });
        }

        Task<LogFilesDetails> ILogViewerModel.RefreshAsync(Func<bool> cancel)
        {
            return Dispatcher.PostAsync(() => { return Refresh(cancel); });
        }

        Task ILogViewerModel.UnwatchFileAsync(string fileName)
        {
            return Dispatcher.PostAsync(() => { return UnwatchFile(fileName); });
        }

        Result<LogPreviewModel> ILogViewerModel.GetPreview(string fileName, Func<bool> cancel)
        {
            // Unlike the other members, this call is not posted to the dispatcher and runs on the
            // caller's thread.
            return GetPreview(fileName, cancel);
        }

        Task ILogViewerModel.ResetAsync()
        {
            return Dispatcher.PostAsync(Reset);
        }

        Task ILogViewerModel.DeleteLogFilesAsync()
        {
            return Dispatcher.PostAsync(DeleteLogFiles);
        }

        Task<ICollection<string>> ILogViewerModel.GetActiveLogFilesAsync()
        {
            return Dispatcher.PostAsync(GetActiveLogFiles);
        }

        Task ILogViewerModel.ConsolidateDetailsAsync(ICollection<LogFileDetails> logFileDetails)
        {
            return Dispatcher.PostAsync(() => { ConsolidateDetails(logFileDetails); });
        }

        protected abstract bool IsFileCompatible(string fileName);

        protected abstract LogFilesDetails Start(Action<ProgressDetails> setProgress);

        protected abstract LogFilesDetails Refresh(Func<bool> cancel);

        protected abstract LogFilesDetails AddLogFiles(ICollection<string> fileNames, Action<ProgressDetails> setProgress, Func<bool> cancel, bool skipCompatibilityCheck = false);

        protected abstract bool Stop();

        protected abstract Result<LogPreviewModel> GetPreview(string fileName, Func<bool> cancel);

        protected abstract bool UnwatchFile(string fileName);

        protected abstract bool Reset();

        protected abstract bool DeleteLogFiles();

        protected abstract ICollection<string> GetActiveLogFiles();

        protected abstract void ConsolidateDetails(ICollection<LogFileDetails> logFileDetails);
    }
}
