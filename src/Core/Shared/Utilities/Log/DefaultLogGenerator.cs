/*
 * Buffers log entries in memory and writes them to a rolling log file from a dedicated dispatcher
 * thread. A log call only captures its arguments and the calling thread and hands a closure to a
 * LazyPoster. That closure later runs on the dispatcher and appends an entry whose text is built
 * lazily. A timer on the same dispatcher commits the buffer every second: it formats the entries,
 * sorts them by timestamp and writes them in chunks. Initialize must run before any log call,
 * since the poster and timer are created there, and Terminate drains pending work before a final
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Tasks;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Process;
using Core.Shared.Utilities.Tasks;

namespace Core.Shared.Utilities.Log
{
	public sealed class DefaultLogGenerator : DisposableObjectBase, ILogGenerator
	{
		private TimeSpan CommitInterval { get; } = TimeSpan.FromSeconds(1);
		private TimeSpan PostInterval { get; } = TimeSpan.FromMilliseconds(100);
		/// <summary>
		/// Filled by HandlePostLog and emptied by the commit method, both of which are handed to
		/// the log dispatcher; Terminate's final commit runs only after that dispatcher has been
		/// waited on and stopped.
		/// </summary>
		private List<LogMessage> MessageBuffer { get; } = new List<LogMessage>();
		private string Originator { get; set; }
		private System.Diagnostics.Process Process { get; set; }
		private IDispatcher Dispatcher { get; set; }
		private LazyPoster LazyPoster { get; set; }
		private LogFile LogFile { get; set; }
		private Action LastLog { get; set; }
		private ITimer CommitTimer { get; set; }

		private void Initialize(string originator, string basePath, int fileSizeInMB, int nrOfFiles, bool keepLogFileOpen)
		{
			Originator = originator;
			Process = System.Diagnostics.Process.GetCurrentProcess();

			// The file name is the process name plus a suffix that tells apart several running
			// copies of the same executable; the header's column order must match the field order
			// built in GetLongMessageFunc.
			LogFile = new LogFile(DisposeStack, keepLogFileOpen, basePath, originator,
				Process.ProcessName + ProcessSuffix(Process),
				LogModelUtils.GetHeader(new[] {"TimeStamp", "Originator", "ClassName", "Audience", "Severity", "ProcessId", "ThreadId", "Message"}), fileSizeInMB, nrOfFiles);

			CommitMessageBufferToDisk();

			StartDispatcherThread();

			// Registering Terminate for disposal means that disposing this generator drains
			// pending messages to disk.
			DisposeStack.Push(new DisposableAction(Terminate));
		}

		private void Terminate()
		{
			// LastLog, if set through ILogGenerator, runs first, so a final message can still pass
			// through the poster before it is flushed.
			LastLog?.Invoke();

			// Order matters: pending posts go to the dispatcher, the dispatcher drains and stops,
			// and only then is the rest of the buffer written on the calling thread, so no entry
			// falls between the steps.
			LazyPoster.Flush();
			WaitForDispatcherIdleAndStop();
			CommitMessageBufferToDisk();
		}

		private IDisposable SuspendAndResume()
		{
			// The returned object pairs stopping the commit timer with restarting it at the
			// one-second interval, for callers that must pause file writes for a while.
			return new DisposableAction(() => { CommitTimer.Stop(); }, () => { CommitTimer.Start(CommitMessageBufferToDisk, CommitInterval); });
		}

		private void StartDispatcherThread()
		{
			// This dispatcher receives the poster's queued actions, at the 100 ms PostInterval,
			// and the timer's commits, so both touch MessageBuffer from the same thread.
			Dispatcher = new Dispatcher(DisposeStack, "LogDispatcher", "Log", ApartmentState.MTA, false, false);
			LazyPoster = new LazyPoster(DisposeStack, Dispatcher, DispatcherPriority.Normal, Constants.OptimalPartitionSizeForPosting, PostInterval, string.Empty);
			CommitTimer = new SleepTimer(DisposeStack, Dispatcher, "CommitMessageBuffer", "Commit Message Buffer to Disk", DispatcherPriority.Normal);
			CommitTimer.Start(CommitMessageBufferToDisk, CommitInterval);
		}

		private void CommitMessageBufferToDisk()
		{
			if (MessageBuffer.IsNullOrEmpty())
			{
				return;
			}

			StringBuilder messageBuffer = new StringBuilder();
			// Each entry's text is produced only here, inside the InParallel query; sorting by
			// timestamp afterwards keeps the file lines in time order, whatever order the entries
			// were buffered or formatted in.
			foreach ((var timeStamp, var message) in MessageBuffer.InParallel(HostingEnvironment.MaxDegreeOfParallelism).Select(x => (x.TimeStamp, x.Message)).OrderBy(item => item.Item1))
			{
				messageBuffer.AppendLine(message);
				// Writes in chunks of roughly 16 KB of characters. The check runs after each
				// appended line, so with 16000 characters buffered, a 1000-character line makes a
				// 17000-character chunk before it is written.
				if (messageBuffer.Length >= 16 * 1024)
				{
					Commit(messageBuffer.ToString());
					messageBuffer.Clear();
				}
			}

			if (messageBuffer.Length > 0)
			{
				Commit(messageBuffer.ToString());
			}

			MessageBuffer.Clear();
		}

		private void Commit(string messageBuffer)
		{
			LogFile.AppendMessage(messageBuffer);
		}

		private void WaitForDispatcherIdleAndStop()
		{
			CommitTimer.Stop();

			Dispatcher.WaitForIdle();
			Dispatcher.TryDispose();
		}

		private DateTime PostLog(DateTime timeStampInUTC, string className, Audience audience, Severity severity, string message)
		{
			// Captured here because the closure runs later on the dispatcher thread, where
			// Thread.CurrentThread would name the wrong thread.
			Thread callingThread = Thread.CurrentThread;
			LazyPoster.Add(() => { HandlePostLog(timeStampInUTC, className, audience, severity, message, callingThread); });
			// Returns the caller's timestamp at once; the entry reaches the file only at a later
			// commit.
			return timeStampInUTC;
		}

		private void HandlePostLog(DateTime timeStampInUTC, string className, Audience audience, Severity severity, string message, Thread callingThread)
		{
			MessageBuffer.Add((timeStampInUTC, GetLongMessageFunc(timeStampInUTC, Originator, className, audience, severity, Process.Id, callingThread.ManagedThreadId, message)));
		}

		private static Func<string> GetLongMessageFunc(DateTime timeStampInUTC, string originator, string className, Audience audience, Severity severity, int processId, int threadId,
			string message)
		{
			// Produces one comma-separated line in header order; the UTC timestamp is turned into
			// local time, with its zone, at formatting time.
			return () => $"{timeStampInUTC.ToLocalTime().ToString(LogModelConstants.LogTimeStampFormatWithTimeZone)},{originator},{className},{audience},{severity},{processId},{threadId},{message}";
		}

		private static string ProcessSuffix(System.Diagnostics.Process currentProcess)
		{
			// Example: three copies of the same executable start in the order A, B, C. For C, two
			// copies started earlier, so its suffix is "(2)", while A, the earliest, gets none.
			List<System.Diagnostics.Process> processes = System.Diagnostics.Process.GetProcessesByName((currentProcess.ProcessName)).ToList();
			if (processes.Count == 1)
			{
				return string.Empty;
			}

			List<(DateTime, int)> startTimes = new List<(DateTime, int)>();

			foreach (var process in processes)
			{
				using (process)
				{
					try
					{
						DateTime startTime = process.StartTime;
						int processId = process.Id;
						startTimes.Add((startTime, processId));
					}
					catch
					{
						// process may have been terminated, or we cannot access its information, ignore
					}
				}
			}

			// Counts the processes that started before this one; if this process's own entry could
			// not be read, every readable process is counted.
			var count = startTimes.OrderBy(x => x.Item1).TakeWhile(startTime => startTime.Item2 != currentProcess.Id)
				.Count();

			return count <= 0 ? string.Empty : $"({count})";
		}

		private class LogMessage
		{
			/// <summary>
			/// Holding a factory rather than a string defers formatting to the commit, and each
			/// read of Message builds the text anew.
			/// </summary>
			private Func<string> MessageFunc { get; set; }

			public DateTime TimeStamp { get; private set; }

			public string Message
			{
				get { return MessageFunc(); }
			}

			/// <summary>
			/// Lets HandlePostLog add a (timestamp, factory) tuple straight to the buffer.
			/// </summary>
			public static implicit operator LogMessage((DateTime, Func<string>) args)
			{
				return new LogMessage {TimeStamp = args.Item1, MessageFunc = args.Item2};
			}
		}

		Action ILogGenerator.LastLog { set => LastLog = value; }
		void ILogGenerator.Initialize(string originator, string basePath, int fileSizeInMB, int nrOfFiles, bool keepLogFileOpen) => Initialize(originator, basePath, fileSizeInMB, nrOfFiles, keepLogFileOpen);
		void ILogGenerator.Terminate() => Terminate();
		IDisposable ILogGenerator.SuspendAndResume() => SuspendAndResume();
		/// <summary>
		/// Every ILog level goes through PostLog and differs only in the Severity it passes.
		/// </summary>
		DateTime ILog.Info(DateTime timeStampInUTC, string message, string className, Audience audience) => PostLog(timeStampInUTC, className, audience, Severity.Info, message);
		DateTime ILog.Warning(DateTime timeStampInUTC, string message, string className, Audience audience) => PostLog(timeStampInUTC, className, audience, Severity.Warning, message);
		DateTime ILog.Error(DateTime timeStampInUTC, string message, string className, Audience audience) => PostLog(timeStampInUTC, className, audience, Severity.Error, message);
		DateTime ILog.Fatal(DateTime timeStampInUTC, string message, string className, Audience audience) => PostLog(timeStampInUTC, className, audience, Severity.Fatal, message);
		DateTime ILog.Begin(DateTime timeStampInUTC, string message, string className, Audience audience) => PostLog(timeStampInUTC, className, audience, Severity.Begin, message);
		DateTime ILog.End(DateTime timeStampInUTC, string message, string className, Audience audience) => PostLog(timeStampInUTC, className, audience, Severity.End, message);
	}
}
