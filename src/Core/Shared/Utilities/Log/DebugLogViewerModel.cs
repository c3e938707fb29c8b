/*
 * Shows live debug-output strings as log entries instead of reading files. Start registers the
 * name "Debug Output" in the file-name cache, starts the debug monitor and subscribes to its
 * notifications. Each notification is queued on a LazyPoster, which later runs
 * HandleOutputDebugString on the dispatcher to parse class name, thread id and severity into a
 * model appended to LogModels. Start, Refresh and AddLogFiles all return the accumulated models
 * and clear the list, so each model is handed out once. The file operations (preview, unwatch,
 * delete, reset) do nothing and report success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Models;
using Core.Shared.Interfaces.Process;
using Core.Shared.Interfaces.Progress;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Generics;

namespace Core.Shared.Utilities.Log
{
    public sealed class DebugLogViewerModel : LogViewerModelBase
    {
        private const string FileName = "Debug Output";

        private LazyPoster LazyPoster { get; }

        /// <summary>
        /// Passed to the LazyPoster as its interval together with the partition size from
        /// Constants.
        /// </summary>
        private TimeSpan PostInterval { get; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Process id to name, filled by GetProcessName on the first successful lookup and cleared
        /// on Stop; failed lookups are not stored, so they are tried again each time.
        /// </summary>
        private Dictionary<int, string> ActiveProcesses { get; } = new Dictionary<int, string>();

        private IDebugMonitor DebugMonitor { get; }

        private IDisposable NotificationSubscription { get; set; }

        /// <summary>
        /// Models parsed since the last GetLogFilesDetails call.
        /// </summary>
        private List<ILogModel> LogModels { get; } = new List<ILogModel>();

        private LogFileDetails LogFileDetails { get; }

        protected override bool Started { get; set; }

        public DebugLogViewerModel(IDisposeStack disposeStack, string parentId, CompositeCounter activeLogModelsCounter, IDebugMonitor debugMonitor, int maxColumnSize, bool ignoreTimeZone) : base(disposeStack, parentId, new LogViewerModelDetails { Description = FileName, SupportedExtension = string.Empty, CanReturnActiveFiles = false, DelayedStart = true }, activeLogModelsCounter, maxColumnSize, ignoreTimeZone)
        {
            LazyPoster = new LazyPoster(DisposeStack, Dispatcher, DispatcherPriority.Background, Constants.OptimalPartitionSizeForPosting, PostInterval, string.Empty);

            DebugMonitor = debugMonitor;
            LogFileDetails = new LogFileDetails { Publisher = Id, IgnoreTimeZone = IgnoreTimeZone };
        }

        protected override bool IsFileCompatible(string fileName)
        {
            // No file is ever accepted, since this viewer has no files.
            return false;
        }

        protected override LogFilesDetails Start(Action<ProgressDetails> setProgress)
        {
            LogFileDetails.FileName = FileName;
            // Every model created by this viewer carries this index, which resolves to "Debug
            // Output".
            LogFileDetails.FileNameIndex = LogModelCache.FileNames.Add(FileName);

            DebugMonitor.Start();
            // The subscription is kept so Stop can dispose it before the viewer itself is
            // disposed.
            NotificationSubscription = DisposeStack.Push(DebugMonitor.Notifications.OnOutputDebugString.Associate(OnOutputDebugString));

            Started = true;
            return GetLogFilesDetails();
        }

        protected override bool Stop()
        {
            // StopAsync and disposal both stop the viewer; only a started viewer releases the monitor.
            if (!Started)
            {
                return true;
            }

            // The handler is removed before the monitor is stopped.
            DisposeStack.DisposeItem(NotificationSubscription);
            DebugMonitor.Stop();

            // After a restart, process ids may belong to other programs, so the names are looked
            // up again.
            ActiveProcesses.Clear();

            Started = false;
            return true;
        }

        protected override LogFilesDetails Refresh(Func<bool> cancel)
        {
            return GetLogFilesDetails();
        }

        protected override LogFilesDetails AddLogFiles(ICollection<string> fileNames, Action<ProgressDetails> setProgress, Func<bool> cancel, bool skipCompatibilityCheck = false)
        {
            return GetLogFilesDetails();
        }

        protected override Result<LogPreviewModel> GetPreview(string fileName, Func<bool> cancel)
        {
            return Result.OK(Empty<LogPreviewModel>.Instance);
        }

        protected override bool UnwatchFile(string fileName)
        {
            return true;
        }

        protected override bool Reset()
        {
            return true;
        }

        protected override bool DeleteLogFiles()
        {
            return true;
        }

        protected override ICollection<string> GetActiveLogFiles()
        {
            return Array.Empty<string>();
        }

        protected override void ConsolidateDetails(ICollection<LogFileDetails> logFileDetails)
        {
            // Only the first entry is used because this viewer exposes a single pseudo-file.
            LogFileDetails.UpdateWith(logFileDetails.First());
        }

        private LogFilesDetails GetLogFilesDetails()
        {
            var logFilesDetails = new LogFilesDetails(LogModels, new[] { Mapper.CloneTo<LogFileDetails>(LogFileDetails) });
            // The list is cleared so the next call returns only models parsed after this one.
            LogModels.Clear();

            return logFilesDetails;
        }

        private void HandleOutputDebugString((DateTime TimeStamp, int ProcessId, string Message) args)
        {
            // One trailing newline is removed; for example "Loaded\r\n" becomes "Loaded" when
            // Environment.NewLine is "\r\n".
            var sanitizedMessage = args.Message.EndsWith(Environment.NewLine) ? args.Message.Substring(0, args.Message.Length - Environment.NewLine.Length) : args.Message;
            var (messageWithoutClassName, className) = LogModelUtils.GetMessageAndClassName(sanitizedMessage);
            // Strings with no text left after the class name is taken off are dropped.
            if (string.IsNullOrEmpty(messageWithoutClassName))
            {
                return;
            }

            (var threadId, messageWithoutClassName) = LogModelUtils.GetThreadId(messageWithoutClassName);
            (var severity, messageWithoutClassName) = LogModelUtils.GetSeverity(messageWithoutClassName, Severity.Debug);

            // The timestamp comes from the notification, so the batching delay of the LazyPoster
            // does not shift entry times.
            var logModel = CreateLogModel((LogFileDetails.FileNameIndex, args.TimeStamp));
            logModel.ProcessId = args.ProcessId;
            logModel.ThreadId = threadId;
            logModel.Audience = Audience.Program;
            logModel.Severity = severity;
            logModel.Category = Constants.Unknown;
            logModel.Originator = GetProcessName(args.ProcessId);
            logModel.ClassName = className;
            logModel.AppendMessage(messageWithoutClassName, true);
            LogModels.Add(logModel);

            LogFileDetails.UpdateWithLogModel(logModel);
        }

        private string GetProcessName(int pid)
        {
            if (ActiveProcesses.ContainsKey(pid))
            {
                return ActiveProcesses[pid];
            }

            try
            {
                using (var process = System.Diagnostics.Process.GetProcessById(pid))
                {
                    ActiveProcesses.Add(pid, process.ProcessName);

                    return process.ProcessName;
                }
            }
            catch
            {
                return Constants.Unknown;
            }
        }

        private void OnOutputDebugString((DateTime TimeStamp, int ProcessId, string Message) args)
        {
            // Only queues the work; parsing happens later when the LazyPoster runs the captured
            // arguments on the dispatcher at Background priority.
            LazyPoster.Add(() => HandleOutputDebugString(args));
        }
    }
}
