/*
 * LogFileReader reads the run's log files while the logger still holds them open, and polls them,
 * since an entry reaches the file some time after the call that writes it. LoggingStartTests
 * checks the fields of a written line against the header, and that the embedded translation
 * strings can be read.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Core.Shared.Translations;
using Core.Shared.Utilities.Log;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// Reads the log files that the test run writes into Logging.Folder.
    /// </summary>
    internal static class LogFileReader
    {
        public static string[] ReadLines(string file)
        {
            // The logger keeps the file open for writing, so it is read with shared access.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            // Empty entries are removed, so the file's trailing newline adds no empty last line.
            return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Polls the *.txt files in the folder (Logging.Folder unless given) for a matching line;
        /// fails after a few seconds.
        /// </summary>
        public static (string File, string Line) WaitForLineInFile(Func<string, bool> match, string folder = null)
        {
            folder ??= Logging.Folder;
            // Each pass lists the files again, because the first write or a rotation can create a
            // new one; passes are 100 ms apart until Bounded.Timeout.
            for (var stopwatch = Stopwatch.StartNew(); stopwatch.Elapsed < Bounded.Timeout; Thread.Sleep(100))
            {
                // The folder does not exist until something has been written into it.
                foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.txt") : new string[0])
                {
                    // The first match wins, checking files in the order GetFiles returns them.
                    var line = ReadLines(file).FirstOrDefault(match);
                    if (line != null) return (file, line);
                }
            }

            Assert.Fail("The line did not appear in the log in time");
            // Never reached, since Assert.Fail throws; the method still needs a value on this
            // path.
            return default;
        }

        public static string WaitForLine(Func<string, bool> match) => WaitForLineInFile(match).Line;
    }

    public class LoggingStartTests
    {
        public LoggingStartTests()
        {
            Logging.Ensure();
        }

        [Fact]
        public void WriteInfo_AppearsAsALineUnderTheHeaderOfTheLogFile()
        {
            var message = "unique text " + Guid.NewGuid().ToString("N");

            LogFactory.GetLog(typeof(LoggingStartTests)).WriteInfo(message);

            // The leading comma ties the match to the Message field, so the text cannot match a
            // longer message that ends the same way.
            var (file, line) = LogFileReader.WaitForLineInFile(l => l.EndsWith("," + message, StringComparison.Ordinal));
            Assert.Equal("Date,Time,Originator,ClassName,Audience,Severity,ProcessId,ThreadId,Message", LogFileReader.ReadLines(file)[0]);

            var fields = line.Split(',');
            // Nine fields only because the message has no comma; GUID "N" text is hex digits.
            Assert.Equal(9, fields.Length);
            Assert.True(DateTime.TryParseExact(fields[0], LogModelConstants.LogDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _), fields[0]);
            // The originator is the name Logging passes to LogFactory.Initialize.
            Assert.Equal("Tests", fields[2]);
            Assert.Equal(nameof(LoggingStartTests), fields[3]);
            Assert.Equal("Application", fields[4]);
            Assert.Equal("Info", fields[5]);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture), fields[6]);
            // The thread that called WriteInfo, which is the test's own thread.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture), fields[7]);
        }

        [Fact]
        public void Strings_ResourceManagerReadsTheEmbeddedStrings()
        {
            var text = Strings.ResourceManager.GetString("string_FileNotExist", CultureInfo.InvariantCulture);

            Assert.False(string.IsNullOrEmpty(text));
            // The string carries a {0} placeholder for the file name.
            Assert.Contains("{0}", text);
        }
    }
}
