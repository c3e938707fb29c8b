/*
 * Reads text log files incrementally into log models and keeps them current as the files grow,
 * move or disappear. LogViewerModel<T> keeps a details record per file in FilePositions, holding
 * the byte offset read so far. Start sets up FileSystemWatchers on the log folders and loads every
 * matching file through AddLogFiles. Refresh rereads each known file from its stored offset, so
 * only appended bytes are parsed. ReadContent copies the unread bytes into memory, releases the
 * file and then parses line by line; lines with too few fields are appended to the previous
 * model's message, while the preview path parses lines independently and in parallel. Watcher
 * events are posted to the dispatcher, where they adjust FilePositions and the watchers;
 * IgnoreChanges mutes them during cleanup. The sealed LogViewerModel supplies the .txt settings
 * and hands format detection and parsing to FileFormatConfiguration and LogModelUtils.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Progress;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Generics;
using Core.Shared.Utilities.Lambdas;
using Core.Shared.Utilities.Parser;
using Core.Shared.Utilities.Process;
using Core.Shared.Utilities.Progress;

namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// Settings handed to the base constructor that describe one log format; the concrete
    /// LogViewerModel fills in description, extension and flags and keeps the two character
    /// defaults.
    /// </summary>
    public sealed class LogViewerModelDetails
    {
        public char LogMessageSplitCharacter { get; set; } = ',';

        /// <summary>
        /// IsFileSimilarToCurrentlyOpenedFiles cuts a new file name at the first occurrence of this
        /// character to get the prefix it compares: with the default, "service_2.txt" gives the
        /// prefix "service".
        /// </summary>
        public char FileNamePrefixStopsAt { get; set; } = '_';

        public string Description { get; set; }
        public string SupportedExtension { get; set; }

        public bool CanReturnActiveFiles { get; set; }
        public bool DelayedStart { get; set; }
    }

    public sealed class LogViewerModel : LogViewerModel<CoreLogFileDetails>
    {
        public LogViewerModel
        (
            IDisposeStack disposeStack,
            string parentId,
            CompositeCounter activeLogModelsCounter,
            int maxColumnSize,
            bool ignoreTimeZone
        )
            : base(disposeStack, parentId, new LogViewerModelDetails
                {
                    Description = "Core text log reader (*.txt)",
                    SupportedExtension = ".txt",
                    CanReturnActiveFiles = true,
                    DelayedStart = false
                },
                activeLogModelsCounter,
                maxColumnSize,
                ignoreTimeZone
            )
        {
        }

        /// <summary>
        /// Once a format is stored on the details, this returns true without looking at the line.
        /// The first line that Detect recognises therefore fixes FileFormat and NumberOfFields for
        /// the whole file. Until then it returns false, and ParseLogLine drops the line.
        /// </summary>
        protected override bool DetectFileFormat(CoreLogFileDetails logFileDetails, IList<string> logLineSplit)
        {
            if (logFileDetails.FileFormat != null)
                return true;

            var detectedFileFormat = FileFormatConfiguration.Detect(logLineSplit);
            if (detectedFileFormat.IsEmpty)
                return false;
            
            logFileDetails.FileFormat = detectedFileFormat;
            logFileDetails.NumberOfFields = detectedFileFormat.NumberOfFields;

            return true;
        }

        protected override ILogModel ParseForPreview
        (
            IList<string> logLineSplit,
            CoreLogFileDetails logFileDetails,
            Func<(int FileNameIndex, DateTime TimeStamp), ILogModel> createLogModelFunc    
        )
        {
            return LogModelUtils.ParseForPreview(logLineSplit, logFileDetails, createLogModelFunc);
        }

        protected override ILogModel Parse
        (
            IList<string> logLineSplit,
            CoreLogFileDetails logFileDetails,
            Func<(int FileNameIndex, DateTime TimeStamp), ILogModel> createLogModelFunc
        )
        {
            return LogModelUtils.Parse(logLineSplit, logFileDetails, createLogModelFunc);
        }
    }

    /// <summary>
    ///     Generic log file viewer model used by all log file formats.
    /// </summary>
    public abstract class LogViewerModel<TLogFileDetails> : LogViewerModelBase where TLogFileDetails : LogFileDetails, new()
    {
        /// <summary>
        ///     Detects the file format from a log line consisting of strings separated by TAB character.
        /// </summary>
        protected abstract bool DetectFileFormat(TLogFileDetails logFileDetails, IList<string> logLineSplit);

        /// <summary>
        ///     Parses a log line split in to parts and generates a log model preview for it. Same as the Parse() method but less
        ///     rigorous (faster and safer against exceptions).
        /// </summary>
        protected abstract ILogModel ParseForPreview(IList<string> logLineSplit, TLogFileDetails logFileDetails,
                                                     Func<(int FileNameIndex, DateTime TimeStamp), ILogModel>
                                                         createLogModelFunc);

        /// <summary>
        ///     Parses a log line split in to parts and generates a log model for it.
        /// </summary>
        protected abstract ILogModel Parse(IList<string> logLineSplit, TLogFileDetails logFileDetails,
                                           Func<(int FileNameIndex, DateTime TimeStamp), ILogModel> createLogModelFunc);

        /// <summary>
        /// ActiveLogFilesMap is named by ActiveLogFiles.Id and sized by ActiveLogFiles.MaximumSize;
        /// GetActiveLogFiles reads the file list from it.
        /// </summary>
        protected LogViewerModel(IDisposeStack disposeStack, string parentId, LogViewerModelDetails logViewerModelDetails,
                                 CompositeCounter activeLogModelsCounter, int maxColumnSize, bool ignoreTimeZone)
                : base(disposeStack, parentId, logViewerModelDetails, activeLogModelsCounter, maxColumnSize, ignoreTimeZone)
        {
            ActiveLogFilesMap = new MemoryMap<ActiveLogFiles>(DisposeStack, ActiveLogFiles.Id, ActiveLogFiles.MaximumSize);
        }

        /// <summary>
        /// The default returns a disposable that does nothing. An override can hold a lock while
        /// IsFileCompatible and ReadContent have the file open; ReadContent disposes it as soon as
        /// the bytes are copied.
        /// </summary>
        protected virtual IDisposable LockFile() => DummyDisposable.Instance;

        /// <summary>
        ///     Opens a file. checks first row to see if the format matches. Doesn't check date time format since that would take
        ///     too
        ///     long.
        /// </summary>
        protected override bool IsFileCompatible(string fileName)
        {
            // The extension is checked before the file is opened, so files of other types cost no
            // I/O.
            if (!Path.GetExtension(fileName).CompareIgnoreCase(Details.SupportedExtension))
            {
                return false;
            }

            try
            {
                // FileShare.ReadWrite lets a file that another process still has open for writing
                // be read. Only the first line is tested: an empty file passes an empty string to
                // Detect. Any exception, such as the open failing within its five-second
                // allowance, makes the file count as incompatible.
                using (LockFile())
                using (FileStream fileStream =
                    IOUtils.OpenFile(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, TimeSpan.FromSeconds(5)))
                using (var streamReader = new StreamReader(fileStream))
                {
                    string logLine = streamReader.ReadLine() ?? string.Empty;
                    return !FileFormatConfiguration.Detect(Split(logLine)).IsEmpty;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Watchers are created first, then all tracked details are dropped. Every file found in
        /// LogFolders is therefore read from a fresh details record.
        /// </summary>
        protected override LogFilesDetails Start(Action<ProgressDetails> setProgress)
        {
            CreateWatchers(LogFolders);

            Started = true;
            FilePositions.Clear();
            return LoadInitialLogging(setProgress);
        }

        /// <summary>
        /// Only the watchers are torn down; FilePositions is left in place, so the stored offsets
        /// survive a stop.
        /// </summary>
        protected override bool Stop()
        {
            foreach (FileSystemWatcherDetails fileSystemWatcherDetails in FileSystemWatchers.Values)
            {
                fileSystemWatcherDetails.Dispose();
            }

            FileSystemWatchers.Clear();
            Started = false;
            return true;
        }

        /// <summary>
        /// Details for every file are fetched or created one after another, before the parallel
        /// loop, because FilePositions is a plain Dictionary. Inside the loop only the prebuilt map
        /// is read. A file name given twice makes ToDictionary throw. The shared logModels list is
        /// safe to pass to parallel readers because GetLogModels adds to it under a lock.
        /// </summary>
        protected override LogFilesDetails AddLogFiles(ICollection<string> fileNames, Action<ProgressDetails> setProgress,
                                                       Func<bool> cancel, bool skipCompatibilityCheck = false)
        {
            var logModels = new List<ILogModel>();
            var timer = Stopwatch.StartNew();

            if (!skipCompatibilityCheck)
            {
                fileNames = fileNames.Where(IsFileCompatible).ToList();
            }

            var combinedProgress = new CombinedProgress<string>(fileNames, setProgress);
            Dictionary<string, TLogFileDetails> allLogFileDetails =
                fileNames.Select(GetExistingOrAddNewLogFileDetails).ToDictionary(x => x.FileName, x => x);
            var logFolders = new ConcurrentBag<string>();

            Parallel.ForEach(fileNames,
                new ParallelOptions { MaxDegreeOfParallelism = HostingEnvironment.MaxDegreeOfParallelism }, fileName =>
                {
                    TLogFileDetails logFileDetails = allLogFileDetails[fileName];
                    Result<int> result = ReadContent(fileName, logModels, logFileDetails,
                                                     progress =>
                                                     {
                                                         combinedProgress.Update(fileName, progress.Percentage);
                                                     }, cancel, false);
                    // A file that could not be read, or was cancelled, contributes no folder to
                    // LogFolders, though its details stay in FilePositions.
                    if (!result.Succeeded)
                    {
                        return;
                    }

                    logFolders.Add(Path.GetDirectoryName(fileName));
                });

            timer.Stop();

            combinedProgress.Complete();

            var atLeastOneFolderWasAdded = false;
            // Only folders not yet in LogFolders are added. CreateWatchers is called again only
            // when at least one was added, and WatchFolder skips any (path, filter) pair that is
            // already watched.
            foreach (string logFolder in logFolders.Distinct())
            {
                if (!LogFolders.Contains(logFolder))
                {
                    atLeastOneFolderWasAdded = true;
                    LogFolders.Add(logFolder);
                }
            }

            if (atLeastOneFolderWasAdded)
            {
                CreateWatchers(LogFolders);
            }

            ActiveLogModelsCounter.Reset(GetType().Name);
            // The details returned cover every tracked file, not just the ones added in this call.
            return (logModels, GetAllLogFileDetails());
        }

        /// <summary>
        /// Each tracked file is read from its stored Position, so only bytes appended since the
        /// last read become models. For keys already present, GetExistingOrAddNewLogFileDetails
        /// only reads FilePositions, which is why it can run inside this parallel loop.
        /// Cancellation is checked once per file, before it is read.
        /// </summary>
        protected override LogFilesDetails Refresh(Func<bool> cancel)
        {
            var logModels = new List<ILogModel>();

            var timer = Stopwatch.StartNew();

            Parallel.ForEach(FilePositions.Keys, new ParallelOptions { MaxDegreeOfParallelism = HostingEnvironment.MaxDegreeOfParallelism },
                             file =>
                             {
                                 if (cancel())
                                 {
                                     return;
                                 }

                                 ReadUpdatedFile(file, logModels);
                             });

            timer.Stop();

            ActiveLogModelsCounter.Reset(GetType().Name);
            return (logModels, GetAllLogFileDetails());
        }

        /// <summary>
        /// Forgets the file's offset and details; the folder watchers are not changed.
        /// </summary>
        protected override bool UnwatchFile(string fileName)
        {
            FilePositions.Remove(fileName);
            return true;
        }

        /// <summary>
        /// The preview uses a fresh details record that is never stored in FilePositions, so it
        /// reads the whole file and does not move any tracked offset. The file name is still added
        /// to the FileNames cache. The value carried in the result is the number of models parsed.
        /// </summary>
        protected override Result<LogPreviewModel> GetPreview(string fileName, Func<bool> cancel)
        {
            if (!File.Exists(fileName))
            {
                return Result.Failed(Strings.string_FileNotExist.FormatInvariant(fileName));
            }

            if (cancel())
            {
                return Result.Failed(Strings.string_Cancelled);
            }

            var logFileDetails = new TLogFileDetails
            {
                Publisher = Id,
                IgnoreTimeZone = IgnoreTimeZone,
                FileName = fileName,
                FileNameIndex = LogModelCache.FileNames.Add(fileName)
            };

            var logModels = new List<ILogModel>();
            Result<int> result = ReadContent(fileName, logModels, logFileDetails, ActionPresets.NoProgress, cancel, true);
            if (!result.Succeeded)
            {
                return Result.Failed(result.Message);
            }

            return Result.OK(new LogPreviewModel(logFileDetails.MinimumTimeStamp, logFileDetails.MaximumTimeStamp, result.Value,
                                                 logFileDetails.NrOfWarnings, logFileDetails.NrOfErrors, logFileDetails.NrOfFatals,
                                                 LogPreviewModelUtils.GetDescription));
        }

        /// <summary>
        /// Both forget every tracked file; DeleteLogFiles also tries to delete each one from disk.
        /// </summary>
        protected override bool Reset() => CleanUp(false);

        protected override bool DeleteLogFiles() => CleanUp(true);

        /// <summary>
        /// Returns the files listed in the shared map minus those this model already tracks,
        /// compared without regard to case.
        /// </summary>
        protected override ICollection<string> GetActiveLogFiles()
        {
            string[] otherLogViewerLogFiles = ActiveLogFilesMap.Get().GetFiles();
            return otherLogViewerLogFiles.Except(FilePositions.Keys, StringComparer.OrdinalIgnoreCase).ToList();
        }

        protected override void ConsolidateDetails(ICollection<LogFileDetails> logFileDetails)
        {
            FilePositions.Values.ConsolidateDetails(logFileDetails);
        }

        /// <summary>
        /// Header lines starting with "Date" are skipped. Lines with fewer fields than
        /// NumberOfFields are simply dropped, because preview lines are parsed one by one in
        /// parallel and have no previous model to append to.
        /// </summary>
        protected virtual ILogModel ParseLogLineForPreview(string logLine, TLogFileDetails logFileDetails)
        {
            if (logLine.StartsWith("Date"))
            {
                return Empty<LogModel>.Instance;
            }

            IList<string> logLineSplit = Split(logLine);
            if (logLineSplit.Count >= logFileDetails.NumberOfFields)
            {
                return ParseForPreview(logLineSplit, logFileDetails, CreatePreviewLogModel);
            }

            ILogModel empty = Empty<LogModel>.Instance;
            return empty;
        }

        /// <summary>
        /// Format detection runs before the header check, so lines seen before a format is known
        /// are dropped whatever they hold. After that, a line that splits into fewer fields than
        /// NumberOfFields counts as a continuation. For example, a stack trace line with no
        /// separator splits into one part and is appended to the previous model's message. A
        /// full-width line that Parse turns into an empty model is appended the same way.
        /// </summary>
        protected virtual ILogModel ParseLogLine(string logLine, ILogModel previousLogModel, TLogFileDetails logFileDetails)
        {
            IList<string> logLineSplit = Split(logLine);
            if (!DetectFileFormat(logFileDetails, logLineSplit))
            {
                return Empty<LogModel>.Instance;
            }

            if (logLine.StartsWith("Date"))
            {
                return Empty<LogModel>.Instance;
            }

            if (logLineSplit.Count < logFileDetails.NumberOfFields)
            {
                AppendToLastMessage();
                return Empty<LogModel>.Instance;
            }

            ILogModel logModel = Parse(logLineSplit, logFileDetails, CreateLogModel);

            if (logModel.IsEmpty && !previousLogModel.IsEmpty)
            {
                AppendToLastMessage();
            }

            return logModel;

            // Nothing is appended when there is no previous model. Because GetLogModels starts
            // each read with an empty model, continuation lines at the very start of a newly
            // appended chunk are lost.
            void AppendToLastMessage()
            {
                if (!previousLogModel.IsEmpty)
                {
                    previousLogModel.AppendMessage(logLine, false);
                }
            }
        }

        private ICollection<LogFileDetails> GetAllLogFileDetails() => FilePositions.Values.Select(x => x.CloneTo<LogFileDetails>()).ToList();

        /// <summary>
        /// IgnoreChanges stays true while files are deleted, so the watcher events the deletions
        /// raise are dropped both on arrival and in callbacks already posted. A file that cannot be
        /// deleted stays on disk but is forgotten all the same.
        /// </summary>
        private bool CleanUp(bool deleteFiles)
        {
            IgnoreChanges = true;
            if (deleteFiles)
            {
                foreach (string file in FilePositions.Keys)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            FilePositions.Clear();
            IgnoreChanges = false;
            return true;
        }

        /// <summary>
        /// Only the top level of each folder is searched for the supported extension. Folders that
        /// are missing or throw are skipped. The load cannot be cancelled because it passes
        /// FunctionPresets.NoStop.
        /// </summary>
        private LogFilesDetails LoadInitialLogging(Action<ProgressDetails> setProgress)
        {
            if (!LogFolders.Any())
            {
                return (Enumerable.Empty<LogModel>(),
                        Enumerable.Empty<LogFileDetails>());
            }

            var files = new List<string>();
            foreach (string logFolder in LogFolders)
            {
                try
                {
                    string fullPath = Path.GetFullPath(logFolder);
                    if (Directory.Exists(fullPath))
                    {
                        files.AddRange(Directory.GetFiles(fullPath, $"*{Details.SupportedExtension}"));
                    }
                }
                catch (Exception)
                {
                }
            }

            return AddLogFiles(files, setProgress, FunctionPresets.NoStop);
        }

        /// <summary>
        /// Reads from the stored Position to the current end of the file. For example, Length 10240
        /// and Position 8192 give 2048 bytes to copy. If the file is now shorter than Position,
        /// nothing is read and Position is kept, so the file yields no models until it grows past
        /// the old offset. Every exception becomes a failed result carrying its message.
        /// </summary>
        private Result<int> ReadContent(string fileName, ICollection<ILogModel> logModels, TLogFileDetails logFileDetails,
                                        Action<ProgressDetails> setProgress, Func<bool> cancel, bool forPreview)
        {
            try
            {
                var timer = Stopwatch.StartNew();
                using (IDisposable fileLock = LockFile())
                using (FileStream fileStream =
                    IOUtils.OpenFile(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, TimeSpan.FromSeconds(5)))
                {
                    if (cancel())
                    {
                        return Result.Failed(Strings.string_Cancelled);
                    }

                    int bytesAvailable = (int)(fileStream.Length - logFileDetails.Position);
                    if (bytesAvailable <= 0)
                    {
                        return Result.OK(0);
                    }

                    if (fileStream.Seek(logFileDetails.Position, SeekOrigin.Begin) != logFileDetails.Position)
                    {
                        return Result.OK(0);
                    }

                    using (var ms = new MemoryStream())
                    using (var reader = new StreamReader(ms))
                    {
                        // Position moves to the end before parsing starts, so bytes whose parsing
                        // is later cancelled or fails are not read again. The file stream and the
                        // lock are released right after the copy, so the file is held only for the
                        // copy and not while parsing.
                        fileStream.CopyTo(ms);
                        logFileDetails.Position = fileStream.Position;
                        fileStream.Dispose();
                        fileLock.Dispose();
                        ms.Position = 0;

                        Result<int> result = forPreview ? GetLogModelsForPreview(reader, logModels, logFileDetails, cancel)
                                                     : GetLogModels(reader, logModels, logFileDetails, setProgress, cancel);
                        if (!result.Succeeded)
                        {
                            return Result.Failed(result.Message);
                        }

                        timer.Stop();

                        return Result.OK(result.Value);
                    }
                }
            }
            catch (Exception exception)
            {
                return Result.Failed(exception.Message);
            }
        }

        /// <summary>
        /// Set only by CleanUp. The watcher handlers check it when an event arrives and again
        /// inside the callback they post, since cleanup can start in between.
        /// </summary>
        private bool IgnoreChanges { get; set; }

        /// <summary>
        /// Keyed by the full path exactly as passed in, using the default case-sensitive comparer.
        /// The shown code changes it only outside the parallel loops: before them in AddLogFiles
        /// and in dispatcher callbacks.
        /// </summary>
        private Dictionary<string, TLogFileDetails> FilePositions { get; } = new Dictionary<string, TLogFileDetails>();

        /// <summary>
        /// Holds two kinds of entry: a folder's parent watched with the folder's own name as
        /// filter, to see the folder itself appear or vanish, and the folder watched with "*" plus
        /// the supported extension, to see its files.
        /// </summary>
        private Dictionary<(string Path, string Filter), FileSystemWatcherDetails> FileSystemWatchers { get; } = new Dictionary<(string Path, string Filter), FileSystemWatcherDetails>();

        private MemoryMap<ActiveLogFiles> ActiveLogFilesMap { get; }

        protected override bool Started { get; set; }

        /// <summary>
        /// For C:\logs\app this watches C:\logs with filter "app", then C:\logs\app with "*.txt".
        /// The file watcher is added only when the parent watcher is new and the folder exists. A
        /// folder that is missing now gets its file watcher later, from OnFileCreated. Folders
        /// under TempDirectory are never watched.
        /// </summary>
        private void CreateWatchers(ICollection<string> logFolders)
        {
            if (!logFolders.Any())
            {
                return;
            }

            foreach (string logFolder in logFolders)
            {
                if (logFolder.StartsWith(TempDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    string fullPath = Path.GetFullPath(logFolder);
                    string parentFolder = Path.GetFullPath(Path.Combine(logFolder, ".."));
                    string folderName = new DirectoryInfo(logFolder).Name;
                    if (WatchFolder(parentFolder, folderName))
                    {
                        if (Directory.Exists(fullPath))
                        {
                            WatchFolder(fullPath, $"*{Details.SupportedExtension}");
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns false when the pair is already watched or when creation fails, for example
        /// because the FileSystemWatcher constructor rejects a directory that does not exist.
        /// </summary>
        private bool WatchFolder(string path, string filter)
        {
            // A path already watched with this filter is left as is; false tells the caller no
            // new watcher was made.
            if (FileSystemWatchers.ContainsKey((path, filter)))
            {
                return false;
            }

            try
            {
                var fileSystemWatcher = new FileSystemWatcher(path, filter);
                var fileSystemWatcherDetails = new FileSystemWatcherDetails
                {
                    FileSystemWatcher = fileSystemWatcher,
                    Subscriptions = new DisposableAction(() =>
                    {
                        fileSystemWatcher.Created += OnFileCreated;
                        fileSystemWatcher.Deleted += OnFileDeleted;
                        fileSystemWatcher.Renamed += OnFileRenamed;
                    }, () =>
                    {
                        fileSystemWatcher.Created -= OnFileCreated;
                        fileSystemWatcher.Deleted -= OnFileDeleted;
                        fileSystemWatcher.Renamed -= OnFileRenamed;
                    })
                };
                // The details are stored only after raising events has been enabled without an
                // exception.
                fileSystemWatcher.EnableRaisingEvents = true;
                FileSystemWatchers.Add((path, filter), fileSystemWatcherDetails);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes only the folder's file watcher; its parent watcher stays, so the folder being
        /// created again is still noticed.
        /// </summary>
        private void UnwatchFolder(string fullPath)
        {
            var key = (fullPath, $"*{Details.SupportedExtension}");
            if (!FileSystemWatchers.TryGetValue(key, out FileSystemWatcherDetails fileSystemWatcherDetails))
            {
                return;
            }

            fileSystemWatcherDetails.Dispose();
            FileSystemWatchers.Remove(key);
        }

        /// <summary>
        /// A new record registers the file name in the FileNames cache and stores the returned
        /// index; an existing record is returned unchanged.
        /// </summary>
        private TLogFileDetails GetExistingOrAddNewLogFileDetails(string fileName)
        {
            if (!FilePositions.TryGetValue(fileName, out TLogFileDetails logFileDetails))
            {
                FilePositions.Add(fileName, logFileDetails = new TLogFileDetails
                {
                    Publisher = Id,
                    IgnoreTimeZone = IgnoreTimeZone,
                    FileName = fileName,
                    FileNameIndex = LogModelCache.FileNames.Add(fileName)
                });
            }

            return logFileDetails;
        }

        /// <summary>
        /// The result is ignored, so a file that fails to read is silently skipped until the next
        /// refresh. There is no progress reporting and no cancellation.
        /// </summary>
        private void ReadUpdatedFile(string fullPath, ICollection<ILogModel> logModels)
        {
            TLogFileDetails logFileDetails = GetExistingOrAddNewLogFileDetails(fullPath);
            ReadContent(fullPath, logModels, logFileDetails, ActionPresets.NoProgress, FunctionPresets.NoStop, false);
        }

        /// <summary>
        /// No separator means the file is not similar. A separator at index 0 gives an empty
        /// prefix, which every tracked file name starts with, so the result is true whenever any
        /// file is tracked.
        /// </summary>
        private bool IsFileSimilarToCurrentlyOpenedFiles(string fileName)
        {
            int lastIndex = fileName.IndexOf(Details.FileNamePrefixStopsAt);
            if (lastIndex == -1)
            {
                return false;
            }

            string newFileNamePrefix = fileName.Substring(0, lastIndex);

            return FilePositions.Keys.Any(existingFileName => Path.GetFileName(existingFileName).StartsWith(newFileNamePrefix));
        }

        /// <summary>
        /// If the created path is one of the log folders, its file watcher is added. If it is a
        /// file ending in the supported extension (a case-sensitive test), it is tracked only when
        /// its prefix matches a tracked file. It is not read here; the next Refresh reads it from
        /// fresh details.
        /// </summary>
        private void OnFileCreated(object sender, FileSystemEventArgs args)
        {
            if (IgnoreChanges)
            {
                return;
            }

            if (LogFolders.Any(x => Path.GetFullPath(x) == args.FullPath))
            {
                //Dispatcher is needed, becaue OnFileCreated will be called twice if we don't use it
                Dispatcher.Post(() =>
                {
                    if (IgnoreChanges)
                    {
                        return;
                    }

                    WatchFolder(args.FullPath, $"*{Details.SupportedExtension}");
                }, DispatcherPriority.Background);
            }
            else if (args.FullPath.EndsWith(Details.SupportedExtension))
            {
                //Dispatcher is needed, becaue OnFileCreated will be called twice if we don't use it
                Dispatcher.Post(() =>
                {
                    if (IgnoreChanges)
                    {
                        return;
                    }

                    if (!IsFileSimilarToCurrentlyOpenedFiles(Path.GetFileName(args.FullPath)))
                    {
                        return;
                    }

                    GetExistingOrAddNewLogFileDetails(args.FullPath);
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// A deleted log folder loses its file watcher, and a deleted file loses its details; files
        /// that were never tracked are unaffected.
        /// </summary>
        private void OnFileDeleted(object sender, FileSystemEventArgs args)
        {
            if (IgnoreChanges)
            {
                return;
            }

            if (LogFolders.Any(x => Path.GetFullPath(x) == args.FullPath))
            {
                //Dispatcher is needed, becaue OnFileDeleted will be called twice if we don't use it
                Dispatcher.Post(() =>
                {
                    if (IgnoreChanges)
                    {
                        return;
                    }

                    UnwatchFolder(args.FullPath);
                }, DispatcherPriority.Background);
            }
            else if (args.FullPath.EndsWith(Details.SupportedExtension))
            {
                //Dispatcher is needed, becaue OnFileDeleted will be called twice if we don't use it
                Dispatcher.Post(() =>
                {
                    if (IgnoreChanges)
                    {
                        return;
                    }

                    FilePositions.Remove(args.FullPath);
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Only tracked files are handled. Their details are cloned, given the new name and a new
        /// file-name index, and keep their Position, so reading continues at the same offset in the
        /// renamed file. An entry already stored under the new path is overwritten.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs args)
        {
            if (IgnoreChanges)
            {
                return;
            }

            Dispatcher.Post(() =>
            {
                if (IgnoreChanges)
                {
                    return;
                }

                if (!FilePositions.ContainsKey(args.OldFullPath))
                {
                    return;
                }

                TLogFileDetails logFileDetails =
                        FilePositions[args.OldFullPath].CloneTo<TLogFileDetails>();
                logFileDetails.FileName = args.FullPath;
                logFileDetails.FileNameIndex = LogModelCache.FileNames.Add(args.FullPath);
                FilePositions.Remove(args.OldFullPath);
                if (FilePositions.ContainsKey(args.FullPath))
                {
                    FilePositions[args.FullPath] = logFileDetails;
                }
                else
                {
                    FilePositions.Add(args.FullPath, logFileDetails);
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// All non-empty lines are read first, and the format is detected from the first of them
        /// only. If that fails, zero models are returned. The later lines are then parsed in
        /// parallel, so logModels is not in line order. Even after every line is parsed, a cancel
        /// request makes the call fail.
        /// </summary>
        private Result<int> GetLogModelsForPreview(StreamReader streamReader, ICollection<ILogModel> logModels,
                                                   TLogFileDetails logFileDetails, Func<bool> cancel)
        {
            var logLines = new List<string>();
            while (!streamReader.EndOfStream)
            {
                if (cancel())
                {
                    return Result.Failed(Strings.string_Cancelled);
                }

                string logLine = streamReader.ReadLine();
                if (string.IsNullOrEmpty(logLine))
                {
                    continue;
                }

                logLines.Add(logLine);
            }

            if (!logLines.Any() || !DetectFileFormat(logFileDetails, Split(logLines.First())))
            {
                return Result.OK(0);
            }

            int count = 0;
            Parallel.ForEach(logLines, logLine =>
            {
                if (cancel())
                {
                    return;
                }

                ILogModel logModel = ParseLogLineForPreview(logLine, logFileDetails);
                if (logModel.IsEmpty)
                {
                    return;
                }

                lock (logFileDetails)
                {
                    logFileDetails.UpdateWithLogModel(logModel);
                }

                lock (logModels)
                {
                    logModels.Add(logModel);
                    count++;
                }
            });

            return cancel() ? (Result<int>)Result.Failed(Strings.string_Cancelled) : Result.OK(count);
        }

        /// <summary>
        /// Lines are parsed in sequence, because each line may be appended to the model before it.
        /// Progress is measured in bytes of the in-memory copy. Since StreamReader buffers its
        /// reads, the base stream position, and with it the progress, moves in buffer-sized steps.
        /// </summary>
        private Result<int> GetLogModels(StreamReader streamReader, ICollection<ILogModel> logModels, TLogFileDetails logFileDetails,
                                         Action<ProgressDetails> setProgress, Func<bool> cancel)
        {
            ILogModel lastLogModel = Empty<LogModel>.Instance;

            long bytesStart = streamReader.BaseStream.Position;
            var progressModel = new ProgressModel((int)(streamReader.BaseStream.Length - bytesStart), setProgress);
            int count = 0;
            while (!streamReader.EndOfStream)
            {
                if (cancel())
                {
                    return Result.Failed(Strings.string_Cancelled);
                }

                string logLine = streamReader.ReadLine();
                progressModel.Update((int)(streamReader.BaseStream.Length - bytesStart),
                                     (int)(streamReader.BaseStream.Position - bytesStart));
                if (string.IsNullOrEmpty(logLine))
                {
                    continue;
                }

                ILogModel logModel = ParseLogLine(logLine, lastLogModel, logFileDetails);
                if (logModel.IsEmpty)
                {
                    continue;
                }

                // A model is finalized only when the next non-empty model arrives, since
                // continuation lines may be appended to it until then; the last one is finalized
                // after the loop.
                lastLogModel.FinalizeMessage();
                lock (logFileDetails)
                {
                    logFileDetails.UpdateWithLogModel(logModel);
                }

                lock (logModels)
                {
                    logModels.Add(logModel);
                    count++;
                }

                lastLogModel = logModel;

                // A FallbackLogModel ends the read. Position already points at the end of the
                // copied bytes, so the remaining lines of this chunk are never parsed.
                if (logModel is FallbackLogModel)
                {
                    //hack: don't want to introduce a field just for this check: it's a bad format, let's get out of here
                    break;
                }
            }

            lastLogModel.FinalizeMessage();
            return Result.OK(count);
        }
    }
}
