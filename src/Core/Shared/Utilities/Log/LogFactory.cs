/*
 * Creates and holds the single process-wide log generator and hands out writers for each source
 * that tag entries with a class name. Initialize must be called before GetLog. When it has not
 * been, GetLog throws outside the designer; inside the designer it installs a DummyLog, which
 * later calls keep using.
 */
using System;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Log;
using Core.Shared.Utilities.Process;

namespace Core.Shared.Utilities.Log
{
	public static class LogFactory
	{
		/// <summary>
		/// Defaults for Initialize: a new file starts after 10 MB, and up to 20 files are kept per
		/// process name.
		/// </summary>
		private const int FileSizeInMB = 10;
		private const int NumberOfFiles = 20;
		private static ILog Log { get; set; }
		public static ILogGenerator LogGenerator { get; private set; }

		public static ILogGenerator Initialize<T>(IDisposeStack disposeStack, string originator, string basePath = ".", int fileSizeInMB = FileSizeInMB, int nrOfFiles = NumberOfFiles,
			bool keepLogFileOpen = true) where T : class, IDisposable, ILogGenerator, ILog, new()
		{
			// The generator is registered with the caller's dispose stack before it is
			// initialized.
			var logGenerator = disposeStack.Push(new T());

			// Stored before Initialize, because what Initialize creates (its dispatcher, timer and
			// notifications) takes a log from GetLog as soon as it is first constructed.
			LogGenerator = logGenerator;
			Log = logGenerator;

			logGenerator.Initialize(originator, basePath, fileSizeInMB, nrOfFiles, keepLogFileOpen);

			return logGenerator;
		}

		public static ILog GetLog(Type source)
		{
			if (Log != null)
			{
				// Each call returns a new wrapper around the same shared log, named after the
				// type's short Name.
				return new LogWriter(source.Name, Log);
			}

			if (!HostingEnvironment.RunningInDesigner())
			{
				throw new InvalidOperationException("You need to call Initialize() first!");
			}
			
			Log = new DummyLog();
			return new LogWriter(source.Name, Log);
		}

		public static ILog GetLog(string source)
		{
			if (Log != null)
			{
				return new LogWriter(source, Log);
			}

			if (!HostingEnvironment.RunningInDesigner())
			{
				throw new InvalidOperationException("You need to call Initialize() first!");
			}

			Log = new DummyLog();
			return new LogWriter(source, Log);
		}
	}
}
