/*
 * Extracts one entry from an archive by running 7za.exe from the current directory and streaming
 * that process's standard output into a target file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Core.Shared.Utilities.FileAndDisk
{
	public static class ZipUtils
	{
		public static void ExtractFileVia7Zip(string zipFileName, string sourceFileName, string targetFileName)
		{
			// Quotes are refused because each name is wrapped in double quotes on the command
			// line; a null name passes this check.
			if ((zipFileName?.Contains("\"") ?? false) || (sourceFileName?.Contains("\"") ?? false))
			{
				throw new ArgumentException("File names must not contain quotes");
			}

			ProcessStartInfo processStartInfo = new ProcessStartInfo();
			processStartInfo.FileName = Path.Combine(Directory.GetCurrentDirectory(), "7za.exe");
			processStartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
			// The 7-Zip "e" command extracts the named entry, and -so sends its contents to
			// standard output instead of to a file.
			processStartInfo.Arguments = "e \"" + zipFileName + "\" \"" + sourceFileName + "\" -so";
			processStartInfo.UseShellExecute = false;
			processStartInfo.CreateNoWindow = true;
			processStartInfo.RedirectStandardOutput = true;
			
			if (System.Diagnostics.Process.Start(processStartInfo) is System.Diagnostics.Process process)
			{
				using (process)
				using (FileStream fsOut = new FileStream(targetFileName, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					process.StandardOutput.BaseStream.CopyTo(fsOut);
					return;
				}
			}

			// Reached only when Process.Start returns null.
			throw new InvalidOperationException("Can not start 7za.exe process");
		}
	}
}
