/*
 * Static helpers for files and directories. They cover size conversion, opening a file with
 * retries while it cannot be opened, free-space queries and timestamped file names. They also
 * include create, delete and copy wrappers and conversion of path strings to detail models. Most
 * wrappers take throwOnError; with false, failures show only through a return value or not at all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Utilities.Native;

namespace Core.Shared.Utilities.FileAndDisk {
	public static class IOUtils {
		/// <summary>
		/// 2^30 bytes.
		/// </summary>
		private const long OneGB = 1073741824L;

		public static long GigabytesToBytes(long gigabytes) {
			// In the default unchecked context, counts above about 8.6 billion (long.MaxValue /
			// OneGB) wrap around.
			return OneGB * gigabytes;
		}

		/// <summary>
		/// True means the file could be opened for reading, sharing read and write, within
		/// retryTimeout. The stream is closed at once.
		/// </summary>
		public static bool IsFileAccessible(string fullPath, TimeSpan retryTimeout) {
			var stream = OpenFile(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, retryTimeout);
			if (stream == null)
				return false;
			stream.Dispose();
			return true;
		}

		public static FileStream OpenFile(string fullPath, FileMode mode, FileAccess access, FileShare share, TimeSpan retryTimeout) {
			var retryDelay = TimeSpan.FromMilliseconds(50);
			var stopwatch = Stopwatch.StartNew();
			FileStream stream = null;
			// Retries every 50 ms until an open succeeds or the timeout elapses. A zero or
			// negative timeout makes no attempt and returns null.
			while (stopwatch.Elapsed < retryTimeout) {
				try {
					stream = new FileStream(fullPath, mode, access, share);
				}
				catch (IOException) {
					stream?.Dispose();
					// Blocks the calling thread for the delay.
					Task.Delay(retryDelay).Wait();
					continue;
				}
				break;
			}
			stopwatch.Stop();
			return stream;
		}

		public static ulong GetDirectoryFreeSpace(string path) {
			var result = NativeMethods.GetDiskFreeSpaceEx(path);
			// A failed native query yields 0, which callers cannot tell apart from a result of
			// zero.
			if (!result.Succeeded)
				return 0;
			return result.Value.Item1;
		}

		public static string GetFileNameWithTimeStamp(string prefix, string extension) {
			var now = DateTime.Now;
			// Produces prefix_DDMMYYYY_HHMMSS.mmm.extension in local 24-hour time. The extension
			// is passed without its dot.
			return string.Format("{0}_{1:D2}{2:D2}{3:D2}_{4:D2}{5:D2}{6:D2}.{7:D3}.{8}",
				StringExtensions.RemoveSpecialCharacters(prefix), now.Day, now.Month, now.Year, now.Hour, now.Minute, now.Second, now.Millisecond, extension);
		}

		public static bool CreateDirectory(string path, bool throwOnError) {
			// An existing directory counts as success without any create attempt.
			if (Directory.Exists(path))
				return true;
			try {
				Directory.CreateDirectory(path);
				return true;
			}
			catch {
				if (throwOnError)
					throw;
				return false;
			}
		}

		public static void DeleteFile(string fileName, bool throwOnError) {
			// A missing file is not an error and returns at once.
			if (!File.Exists(fileName))
				return;
			try {
				File.Delete(fileName);
			}
			catch {
				if (throwOnError)
					throw;
			}
		}

		public static void CopyFile(string sourceFileName, string targetFileName, bool overwrite, bool throwOnError) {
			// There is no existence check here; with throwOnError false, a missing source or an
			// existing target without overwrite is silently ignored.
			try {
				File.Copy(sourceFileName, targetFileName, overwrite);
			}
			catch {
				if (throwOnError)
					throw;
			}
		}

		public static void DeleteDirectoryRecursive(string path, bool throwOnError) {
			var directoryInfo = new DirectoryInfo(path);
			if (!directoryInfo.Exists)
				return;
			// Files are deleted first, then subdirectories recursively, then the directory itself.
			// With throwOnError false, any item that fails is left behind, and the final delete of
			// a non-empty directory fails silently.
			foreach (var file in directoryInfo.GetFiles()) {
				try {
					file.Delete();
				}
				catch {
					if (throwOnError)
						throw;
				}
			}
			foreach (var subDirectory in directoryInfo.GetDirectories())
				DeleteDirectoryRecursive(subDirectory.FullName, throwOnError);
			try {
				directoryInfo.Delete();
			}
			catch {
				if (throwOnError)
					throw;
			}
		}

		public static void SelectFileInExplorer(string fileName) {
			try {
				// Quotes are removed from the name so it can be wrapped in quotes as a single
				// argument. The returned Process is disposed at once, and a failure to start is
				// ignored.
				using (System.Diagnostics.Process.Start("explorer", "/e, /select, \"" + fileName.Replace("\"", string.Empty) + "\"")) {
				}
			}
			catch {
			}
		}

		public static FileDetailsModel ToFileDetailsModel(this string fileName) {
			// If building the model throws, the shared Empty instance is returned, and
			// ToFileDetailsModels filters it out.
			try {
				return new FileDetailsModel { Name = fileName };
			}
			catch (Exception) {
				return Empty<FileDetailsModel>.Instance;
			}
		}

		/// <summary>
		/// Lazy: each name is converted only when the result is enumerated, and names that fail are
		/// dropped.
		/// </summary>
		public static IEnumerable<FileDetailsModel> ToFileDetailsModels(this IEnumerable<string> fileNames) {
			return fileNames
				.Select(fileName => ToFileDetailsModel(fileName))
				.Where(fileDetailsModel => !fileDetailsModel.IsEmpty);
		}

		public static DirectoryDetailsModel ToDirectoryDetailsModel(this string directory) {
			// Same fallback as ToFileDetailsModel, and ToDirectoryDetailsModels drops the Empty
			// instance in the same way.
			try {
				return new DirectoryDetailsModel { Name = directory };
			}
			catch (Exception) {
				return Empty<DirectoryDetailsModel>.Instance;
			}
		}

		public static IEnumerable<DirectoryDetailsModel> ToDirectoryDetailsModels(this IEnumerable<string> directories) {
			return directories
				.Select(directory => ToDirectoryDetailsModel(directory))
				.Where(directoryDetailsModel => !directoryDetailsModel.IsEmpty);
		}
	}
}
