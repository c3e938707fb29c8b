/*
 * Writes log text to a rolling set of files in a given directory, named after the process and a
 * creation timestamp. Each append checks whether the current file would pass the size limit. If
 * so, it switches to a new name, updates a memory-mapped list of active log files and deletes the
 * oldest files beyond the count limit. The file is opened on demand and either kept open or closed
 * after each write, depending on keepFileOpen. Write errors are swallowed and show only in
 * AppendMessage's return value.
 */
using System;
using System.IO;
using System.Linq;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Process;

namespace Core.Shared.Utilities.Log
{
	public class LogFile : DisposableObjectBase
	{
		/// <summary>
		/// A name takes the form ProcessName_yyyyMMdd_HHmmssfffffff.txt; the same format with "*"
		/// is the search pattern used for pruning.
		/// </summary>
		private const string LogFileFormat = "{0}_{1}.txt";
		private const string LogTimeStampFormat = "yyyyMMdd_HHmmssfffffff";
		private bool KeepFileOpen { get; }
		private string LogPath { get; }
		private string Originator { get; }
		private string ProcessName { get; }
		private string Header { get; }
		private int FileSizeInMB { get; }
		private int NumberOfFiles { get; }

		private MemoryMap<ActiveLogFiles> ActiveLogFilesMap { get; }
		private string LogFileName { get; set; }
		private FileStream FileStream { get; set; }
		private StreamWriter StreamWriter { get; set; }

		public string FullFileName
		{
			get { return Path.Combine(LogPath, LogFileName); }
		}

		public LogFile(Core.Shared.Interfaces.Dispose.IDisposeStack disposeStack, bool keepFileOpen, string basePath, string originator, string processName,
			string header, int fileSizeInMB, int numberOfFiles)
			: base(disposeStack)
		{
			KeepFileOpen = keepFileOpen;
			LogPath = Path.GetFullPath(basePath);
			Originator = originator;
			ProcessName = processName;
			Header = header;
			FileSizeInMB = fileSizeInMB;
			NumberOfFiles = numberOfFiles;

			ActiveLogFilesMap = new MemoryMap<ActiveLogFiles>(DisposeStack, ActiveLogFiles.Id, ActiveLogFiles.MaximumSize);
			// Purge runs on the shared list before this instance adds its own file.
			ActiveLogFilesMap.Modify(x => x.Purge());

			SetInitialLogFileName();

			//Remove active log file from our "good guys" list.
			DisposeStack.Push(new DisposableAction(() => { ActiveLogFilesMap.Modify(x => x.Remove(FullFileName, false)); }));
		}

		public bool AppendMessage(string message)
		{
			// The directory check is skipped while the file is open, since the directory must then
			// exist.
			MakeSureDirectoryExists(LogPath);

			if (IsFull(message.Length))
			{
				MoveToNext();
			}

			return WriteMessage(message);
		}

		private void MakeSureDirectoryExists(string directory)
		{
			if (FileStream != null)
			{
				return;
			}

			if (!Directory.Exists(directory))
			{
				Directory.CreateDirectory(directory);
			}
		}

		private void DeleteFile()
		{
			if (File.Exists(FullFileName))
			{
				File.Delete(FullFileName);
			}
		}

		private void OpenFile()
		{
			if (FileStream != null)
			{
				return;
			}

			FileStream = DisposeStack.Push(new FileStream(FullFileName, FileMode.Append, FileAccess.Write, FileShare.Read));
			StreamWriter = DisposeStack.Push(new StreamWriter(FileStream));
		}

		private void CloseFile()
		{
			if (FileStream == null)
			{
				return;
			}

			// The writer goes first because it writes into the stream; both are set to null so
			// that OpenFile reopens the file on the next write.
			DisposeStack.DisposeItem(StreamWriter);
			DisposeStack.DisposeItem(FileStream);

			StreamWriter = null;
			FileStream = null;
		}

		private bool WriteMessage(string message)
		{
			try
			{
				OpenFile();

				// An empty file, whether new or just rolled, gets the header as its first line.
				if (FileStream.Length == 0)
				{
					StreamWriter.WriteLine(Header);
				}

				StreamWriter.Write(message);
				// Flushed on every call so the text reaches the file even when the file is kept
				// open.
				StreamWriter.Flush();
				return true;
			}
			catch (Exception)
			{
				// ignored
			}
			finally
			{
				// Runs on failure too, so with KeepFileOpen false a failed write never leaves the
				// file open.
				if (!KeepFileOpen)
				{
					CloseFile();
				}
			}

			return false;
		}

		private bool IsFull(int messageSize)
		{
			long currentSize = 0;
			if (FileStream != null)
			{
				currentSize = FileStream.Length;
			}
			else
			{
				// A file not yet created counts as empty and is never full.
				if (!File.Exists(FullFileName))
				{
					return false;
				}

				FileInfo logFileInformation = new FileInfo(FullFileName);
				currentSize = logFileInformation.Length;
			}

			// message.Length counts characters and is used as bytes. Example with a 10 MB limit:
			// 10,485,000 bytes plus a 1,000-character message is about 10.0002 MB, which is over
			// 10, so the file rolls.
			return (currentSize + messageSize) / 1024.0 / 1024.0 > FileSizeInMB;
		}

		private void MoveToNext()
		{
			CloseFile();

			var oldLogFileName = FullFileName;

			LogFileName = GetLogFileName();

			// The new name is added with true, whereas SetInitialLogFileName adds the first name
			// with false.
			ActiveLogFilesMap.Modify(x =>
			{
				x.Remove(oldLogFileName, false);
				x.Add(FullFileName, true);
			});

			// Removes any file already at the new name, so the next write starts it empty and
			// writes the header.
			DeleteFile();
			DeleteOldLogFiles();
		}

		private void SetInitialLogFileName()
		{
			LogFileName = GetLogFileName();

			ActiveLogFilesMap.Modify(x => x.Add(FullFileName, false));

			DeleteFile();
			DeleteOldLogFiles();
		}

		private string GetLogFileName()
		{
			return string.Format(LogFileFormat, ProcessName, DateTimeZone.HighResolutionDateTime.Now.ToString(LogTimeStampFormat));
		}

		private void DeleteOldLogFiles()
		{
			try
			{
				var files = Directory.GetFiles(LogPath, string.Format(LogFileFormat, ProcessName, "*"));
				// Example with NumberOfFiles 20: 20 matching files means the oldest 1 is deleted,
				// leaving room for the current file, which is created on the next write; fewer
				// than 20 files deletes nothing.
				if (files.Length < NumberOfFiles)
				{
					return;
				}

				// The oldest by creation time go first; any error, such as a file still in use,
				// stops the pruning silently.
				foreach (var fileName in files.OrderBy(x => new FileInfo(x).CreationTime).Take(files.Length - NumberOfFiles + 1))
				{
					File.Delete(fileName);
				}
			}
			catch
			{
				// ignored
			}
		}
	}
}
