/*
 * Tests file logging: lines in CSV form under a header, rotation that keeps a set number of files,
 * commits held back while suspended, begin and end blocks with their elapsed time, and the
 * shared-memory list of active log files. LogFolders gives each test class folders of its own
 * under the temporary folder and starts generators separate from the run-wide one, so rotation or
 * suspension cannot disturb other tests. The constructor calls Logging.Ensure before any log is
 * taken. Files are read back through LogFileReader with shared access, because a writer may still
 * hold them open.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Core.Shared.Interfaces.Log;
using Core.Shared.Utilities.DateTimeZone;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Process;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// Folders of one test class under the temporary folder, removed with it; and log files written
    /// into them by a DefaultLogGenerator of their own, since LogFactory holds the run's logging.
    /// </summary>
    internal sealed class LogFolders : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance, so test classes running in parallel never share a folder;
        /// Dispose removes the whole tree.
        /// </summary>
        private string Root { get; } = Path.Combine(Path.GetTempPath(), "Core.Shared.Utilities.Tests", "Logs" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Without a name each call makes a new GUID-named folder; with a name, CreateDirectory
        /// returns the existing folder if there is one, so asking twice gives the same path.
        /// </summary>
        public string New(string name = null) => Directory.CreateDirectory(Path.Combine(Root, name ?? Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Started as LogFactory.Initialize starts it; disposing it flushes and closes the file.
        /// </summary>
        public static DefaultLogGenerator StartGenerator(string folder)
        {
            // The caller owns the returned generator and must dispose it, because only disposing
            // flushes and closes the file.
            var generator = new DefaultLogGenerator();
            ((ILogGenerator)generator).Initialize("Tester", folder, 10, 20, true);
            return generator;
        }

        /// <summary>
        /// Writes through a LogWriter, as LogFactory.GetLog hands out, and returns the new file.
        /// </summary>
        public static string Write(string folder, Action<ILog> write)
        {
            // Taken before the generator starts, so the file it creates can be found afterwards as
            // the set difference.
            var before = Directory.GetFiles(folder, "*.txt");
            using (var generator = StartGenerator(folder))
            {
                // The write runs inside the using block, so the generator is disposed, and its
                // file flushed, before the folder is listed again.
                write(new LogWriter("Writer", generator));
            }

            // Single throws if the generator wrote no new file or more than one, for example if
            // the entries made it rotate.
            return Directory.GetFiles(folder, "*.txt").Except(before).Single();
        }

        public void Dispose()
        {
            try
            {
                // Recursive. An IOException, as when a file inside is still open, leaves the
                // folder behind instead of failing the test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own LogFolders and removes
    /// it in Dispose.
    /// </summary>
    public class LogWritingTests : IDisposable
    {
        private readonly LogFolders folders = new();

        public LogWritingTests()
        {
            Logging.Ensure();
        }

        public void Dispose() => folders.Dispose();

        [Fact]
        public void DefaultLogGenerator_WritesOneLinePerEntryInTimeOrderRotatesKeepsNrOfFilesAndFlushesOnDispose()
        {
            var folder = folders.New();
            // Each line carries about 1 KB, so 2500 lines come to about 2.5 MB, which is enough to
            // rotate past the two files allowed by the Initialize call below.
            var padding = new string('x', 1000);
            // As LogFactory.Initialize does it: the generator is pushed on the application's stack.
            var disposeStack = new DisposeStack();
            // Push hands back the generator it was given, so disposing the stack later disposes
            // the generator.
            var generator = disposeStack.DisposeStackItf.Push(new DefaultLogGenerator());
            ((ILogGenerator)generator).Initialize("Rotation", folder, 1, 2, true);
            ILog log = new LogWriter("Rotation", generator);

            // About 2.5 MB: three files of at most 1 MB, of which the oldest is deleted.
            for (var index = 0; index < 2500; index++)
            {
                // D5 pads the index to five digits (42 becomes 00042), so the first five
                // characters of the message parse back to the number.
                log.WriteInfo($"{index:D5} {padding}");
            }

            log.WriteWarning("warning");
            log.WriteError("error");
            // The fatal entry names its own class and audience; the check on the last line below
            // reads them back from fields 2 to 4.
            log.Fatal(HighResolutionDateTime.NowInUTC, "fatal", "Other", Audience.Developer);
            // Has to come before the files are read: the last entries reach the file only in the
            // flush on dispose.
            disposeStack.Dispose();

            // Sorted by name with an ordinal comparison; the checks on numbers and times below
            // expect this order to match the order of writing.
            var files = Directory.GetFiles(folder, "*.txt").OrderBy(x => x, StringComparer.Ordinal).ToArray();
            Assert.Equal(2, files.Length);
            // 1024 * 1024 bytes is the 1 MB limit on each file.
            Assert.All(files, file => Assert.True(new FileInfo(file).Length <= 1024 * 1024, file));

            var lines = files.SelectMany(file =>
            {
                var fileLines = LogFileReader.ReadLines(file);
                // Every file, rotated ones included, starts with the header, which Skip(1) then
                // drops.
                Assert.Equal("Date,Time,Originator,ClassName,Audience,Severity,ProcessId,ThreadId,Message", fileLines[0]);
                return fileLines.Skip(1);
            }).Select(line => line.Split(',')).ToList();

            // The kept files continue each other up to the last entries, which the flush on dispose
            // wrote at the latest.
            var numbers = lines.Where(x => x[5] == "Info").Select(x => int.Parse(x[8].Substring(0, 5))).ToList();
            // A first number of 0 would mean the oldest file, holding entry 00000, was kept.
            Assert.True(numbers[0] > 0, "The oldest file was not deleted");
            // The Info numbers must form one run with no gap and no repeat, ending at 2499. If the
            // kept files start at 1023, the expected range is 1023 through 2499, that is 1477
            // entries.
            Assert.Equal(Enumerable.Range(numbers[0], 2500 - numbers[0]), numbers);
            // After the Info lines come exactly these three, compared by Severity (field 5) and
            // Message (field 8).
            Assert.Equal(new[] { "Warning,warning", "Error,error", "Fatal,fatal" }, lines.Skip(numbers.Count).Select(x => x[5] + "," + x[8]));
            Assert.Equal(new[] { "Rotation", "Other", "Developer" }, lines.Last().Skip(2).Take(3));

            // Date and Time are two fields, so they are joined again with a comma before parsing
            // with the time-stamp format.
            var times = lines.Select(x => DateTime.ParseExact(x[0] + "," + x[1], LogModelConstants.LogTimeStampFormatWithTimeZone, CultureInfo.InvariantCulture)).ToList();
            // OrderBy is stable, so entries that share a time stamp still pass; only a later line
            // with an earlier time fails.
            Assert.Equal(times.OrderBy(x => x), times);
        }

        [Fact]
        public void SuspendAndResume_HoldsCommitsUntilDisposed()
        {
            var folder = folders.New();
            // A generator of its own, so suspending it does not hold back the run-wide log.
            using var generator = LogFolders.StartGenerator(folder);
            ILog log = new LogWriter("Suspend", generator);

            // Commits stay held until the returned object is disposed at the end of the block.
            using (((ILogGenerator)generator).SuspendAndResume())
            {
                log.WriteInfo("held back");
                // Longer than the commit interval of a second.
                Thread.Sleep(1500);
                // There may be no file yet; GetFiles then returns none and the check passes.
                Assert.DoesNotContain(Directory.GetFiles(folder, "*.txt").SelectMany(LogFileReader.ReadLines), line => line.EndsWith("held back"));
            }

            // Once the suspension is disposed the held line has to show up; the leading comma
            // anchors the text to the Message field.
            LogFileReader.WaitForLineInFile(line => line.EndsWith(",held back", StringComparison.Ordinal), folder);
        }

        [Fact]
        public void WriteBeginWithEnd_WritesBeginNowAndEndWithTheElapsedTimeOnDispose()
        {
            // The run-wide log, so the lines go into Logging.Folder alongside every other test's
            // output; the GUID keeps this message unique there.
            var log = LogFactory.GetLog(typeof(LogWritingTests));
            var message = "block " + Guid.NewGuid().ToString("N");
            var measured = TimeSpan.Zero;

            // The callback gets the measured elapsed time and returns text that is appended after
            // it on the End line.
            using (log.WriteBeginWithEnd(elapsed => { measured = elapsed; return "extra"; }, message))
            {
                // The Begin line has to be in the file while the block is still open, before its
                // End.
                var begin = LogFileReader.WaitForLine(line => line.EndsWith("," + message, StringComparison.Ordinal)).Split(',');
                // Fields 3 and 5 are ClassName and Severity.
                Assert.Equal(new[] { nameof(LogWritingTests), "Begin" }, new[] { begin[3], begin[5] });
            }

            var end = LogFileReader.WaitForLine(line => line.Contains("," + message + " Elapsed Time: ")).Split(',');
            Assert.Equal(new[] { nameof(LogWritingTests), "Application", "End" }, end.Skip(3).Take(3));
            Assert.True(measured > TimeSpan.Zero);
            // Everything from field 8 on is joined again with commas, so the check holds even if
            // the formatted text contains a comma. The expected time is formatted from the same
            // value the callback received.
            Assert.Equal(message + " Elapsed Time: " + TimeSpanFormatter.Format(measured) + " extra", string.Join(",", end.Skip(8)));
        }

        [Fact]
        public void MemoryMap_ActiveLogFilesAreSharedBetweenMapsOfOneNameAndPurgedOfGoneProcesses()
        {
            using var disposeStack = new DisposeStack();
            // A unique name, so this map is never shared with another test or another run.
            var name = "Tests" + Guid.NewGuid().ToString("N");
            var writer = new MemoryMap<ActiveLogFiles>(disposeStack, name, ActiveLogFiles.MaximumSize);
            // Opened with the same name as the writer, so both view the same memory; what one
            // writes, the other reads.
            var reader = new MemoryMap<ActiveLogFiles>(disposeStack, name, ActiveLogFiles.MaximumSize);
            Assert.Empty(reader.Get().GetFiles());

            writer.Modify(x =>
            {
                x.Add("a.txt", false);
                x.Add("b.txt", false);
                // Entries of a process that is gone, and of a process id now used by another program.
                x.Items.Add((int.MaxValue, "gone", "c.txt"));
                // The current process's id paired with a different program name.
                x.Items.Add((System.Diagnostics.Process.GetCurrentProcess().Id, "another program", "d.txt"));
            });
            // Items keeps all four raw entries, while GetFiles returns only a and b, leaving out
            // the gone process and the mismatched program.
            Assert.Equal(4, reader.Get().Items.Count);
            Assert.Equal(new[] { "a.txt", "b.txt" }, reader.Get().GetFiles());

            // After this removal through the reader, the writer sees only b: c and d have been
            // dropped from Items as well.
            reader.Modify(x => x.Remove("a.txt", true));
            Assert.Equal(new[] { "b.txt" }, writer.Get().Items.Select(x => x.LogFile));
        }

        [Fact]
        public void MemoryMap_AListThatOutgrowsTheMapDropsItsOldestEntries()
        {
            using var disposeStack = new DisposeStack();
            var map = new MemoryMap<ActiveLogFiles>(disposeStack, "Tests" + Guid.NewGuid().ToString("N"), ActiveLogFiles.MaximumSize);
            var padding = new string('x', 1000);

            map.Modify(x =>
            {
                // Each name is about 1 KB, so 300 of them exceed MaximumSize.
                for (var index = 0; index < 300; index++)
                {
                    x.Add($"{index:D3}{padding}.txt", false);
                }
            });

            var files = map.Get().GetFiles();
            // Some entries must have been dropped, yet at least 200 kept.
            Assert.InRange(files.Length, 200, 290);
            // The kept entries are the newest, in order and ending at 299: if 250 remain, they are
            // 050 through 299.
            Assert.Equal(Enumerable.Range(300 - files.Length, files.Length).Select(x => $"{x:D3}{padding}.txt"), files);
        }
    }
}
