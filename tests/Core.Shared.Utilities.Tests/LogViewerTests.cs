/*
 * Drives LogViewerModel against log files written into fresh folders. The tests start viewers on
 * folders, refresh them to pick up appended lines and new files, and add, unwatch, reset, delete
 * and preview files. Other tests pass the models a viewer returned through filter expressions,
 * sorting, CSV and text export, and the statistics summary. Every viewer and cache is registered
 * on one DisposeStack, which Dispose empties before LogFolders removes the folders. Entries are
 * written with UTC time stamps based on T0 and come back in local time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Log;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Generics;
using Core.Shared.Utilities.Log;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// Reads what DefaultLogGenerator wrote through LogViewerModel, then previews, filters, sorts,
    /// exports and summarises the entries. The entries take their names from the one static cache,
    /// so these tests stay in one class and run one after the other.
    /// </summary>
    [Collection(nameof(LogModel.LogModelCache))]
    public class LogViewerTests : IDisposable
    {
        /// <summary>
        /// The extra ticks on T0 make the round-trip O format in Describe also compare the
        /// sub-second digits after writing and reading.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc).AddTicks(1234567);
        /// <summary>
        /// The order in which the export test writes the columns. The header shows TimeStamp as two
        /// columns, Date and Time.
        /// </summary>
        private static readonly string[] AllColumns = { "TimeStamp", "FileName", "Originator", "Category", "ClassName", "Audience", "Severity", "ProcessId", "ThreadId", "Message" };
        private readonly LogFolders folders = new();
        private readonly DisposeStack disposeStack = new();
        private readonly string tempDirectory;

        public LogViewerTests()
        {
            Logging.Ensure();
            // Log folders under the viewer's temporary directory get no watchers.
            tempDirectory = folders.New();
        }

        public void Dispose()
        {
            // The dispose stack goes first, so viewers and caches are disposed before their
            // folders are deleted.
            disposeStack.Dispose();
            folders.Dispose();
        }

        /// <summary>
        /// Uses a new unlimited counter unless a test passes one with a limit.
        /// </summary>
        private ILogViewerModel NewViewer(CompositeCounter counter = null) => new LogViewerModel(disposeStack, "Tests", counter ?? new CompositeCounter(), 65536, false);

        /// <summary>
        /// Each start gets a new LogModelCache registered on this test's dispose stack. Tests that
        /// pass no folders add or preview files themselves.
        /// </summary>
        private Task<LogFilesDetails> Start(ILogViewerModel viewer, params string[] logFolders)
            => viewer.StartAsync(new LogModelCache(disposeStack, new DummyIndexedFileCache()), new LogModelFactory(), logFolders, tempDirectory, _ => { });

        /// <summary>
        /// One string per model holding every field the tests compare, so a whole sequence of
        /// models can be checked in one Assert.Equal.
        /// </summary>
        private static string Describe(ILogModel model)
            => $"{model.TimeStamp:O}|{model.Originator}|{model.ClassName}|{model.Audience}|{model.Severity}|{model.ProcessId}|{model.ThreadId}|{model.Message}";

        /// <summary>
        /// The originator is expected to be Tester and the process the current one, and time stamps
        /// written in UTC come back as local time.
        /// </summary>
        private static string Expected(DateTime timeStampInUTC, string className, Audience audience, Severity severity, int threadId, string message)
            => $"{timeStampInUTC.ToLocalTime():O}|Tester|{className}|{audience}|{severity}|{System.Diagnostics.Process.GetCurrentProcess().Id}|{threadId}|{message}";

        /// <summary>
        /// Refreshes until an entry with the message comes back; fails after a few seconds.
        /// </summary>
        private static async Task RefreshUntil(ILogViewerModel viewer, string message)
        {
            // Polls every 100 ms. The cancel callback always returns false, so each refresh runs
            // to the end, and a new file may only show up after several polls.
            for (var stopwatch = Stopwatch.StartNew(); stopwatch.Elapsed < Bounded.Timeout; await Task.Delay(100))
            {
                if ((await viewer.RefreshAsync(() => false)).LogModels.Any(x => x.Message == message)) return;
            }

            Assert.Fail("The viewer did not pick up: " + message);
        }

        /// <summary>
        /// Four entries of two classes, one per second from T0, and the viewer's models of them.
        /// </summary>
        private async Task<List<ILogModel>> ReadFourEntries()
        {
            var folder = folders.New();
            // The second and third entries have class Disk and the fourth has Checker; the first
            // has no class name and the Application audience.
            LogFolders.Write(folder, log =>
            {
                log.Info(T0, "service started", null, Audience.Application);
                log.Warning(T0.AddSeconds(1), "disk almost full", "Disk");
                log.Error(T0.AddSeconds(2), "disk failed", "Disk");
                log.Info(T0.AddSeconds(3), "Disk check done", "Checker");
            });
            return (await Start(NewViewer(), folder)).LogModels.ToList();
        }

        [Fact]
        public async Task LogViewerModel_ReadsWhatWasWrittenThenOnlyWhatWasAppendedAndANewFileInTheFolder()
        {
            var folder = folders.New();
            // The running generator keeps this file in use, so the viewer follows it, and the
            // refresh below returns only the appended entry.
            var generator = LogFolders.StartGenerator(folder);
            ILog log = new LogWriter("Reader", generator);
            var threadId = Thread.CurrentThread.ManagedThreadId;
            log.Info(T0, "started", null, Audience.Application);
            // The two-line message must come back as one entry, and the comma in the next message
            // must not split it.
            log.Warning(T0.AddSeconds(1), "first line" + Environment.NewLine + "second line", "Other", Audience.Developer);
            log.Error(T0.AddSeconds(2), "failed,retrying");
            // Waits for the last line so that the viewer starts with all three entries already in
            // the file.
            var file = LogFileReader.WaitForLineInFile(line => line.EndsWith(",failed,retrying", StringComparison.Ordinal), folder).File;

            var viewer = NewViewer();
            var start = await Start(viewer, folder);

            Assert.Equal(new[]
            {
                Expected(T0, "Reader", Audience.Application, Severity.Info, threadId, "started"),
                Expected(T0.AddSeconds(1), "Other", Audience.Developer, Severity.Warning, threadId, "first line" + Environment.NewLine + "second line"),
                Expected(T0.AddSeconds(2), "Reader", Audience.Program, Severity.Error, threadId, "failed,retrying")
            }, start.LogModels.Select(Describe));
            // Each model's FileName is the file it was read from.
            Assert.Equal(file, start.LogModels.First().FileName);

            threadId = Thread.CurrentThread.ManagedThreadId;
            log.Fatal(T0.AddSeconds(3), "appended");
            LogFileReader.WaitForLineInFile(line => line.EndsWith(",appended", StringComparison.Ordinal), folder);
            // The refresh returns only the entry added since the start, while the file details
            // count all four entries: one warning, one error and one fatal.
            var refresh = await viewer.RefreshAsync(() => false);
            generator.Dispose();

            Assert.Equal(new[] { Expected(T0.AddSeconds(3), "Reader", Audience.Program, Severity.Fatal, threadId, "appended") }, refresh.LogModels.Select(Describe));
            var details = refresh.LogFileDetails.Single();
            Assert.Equal((file, 4, 1, 1, 1), (details.FileName, details.NrOfLogModels, details.NrOfWarnings, details.NrOfErrors, details.NrOfFatals));
            // The minimum and maximum are the local times of the first and last entries, T0 and T0
            // + 3 s.
            Assert.Equal((T0.ToLocalTime(), T0.AddSeconds(3).ToLocalTime()), (details.MinimumTimeStamp, details.MaximumTimeStamp));

            // The viewer must find this entry through refreshes after the generator above was
            // disposed.
            LogFolders.Write(folder, x => x.WriteInfo("in a new file"));
            await RefreshUntil(viewer, "in a new file");
        }

        [Fact]
        public async Task LogViewerModel_PicksUpNewFilesInEachOfTwoFoldersThatShareAParent()
        {
            // Both watched folders sit under one parent, and new files must be found in each of
            // them.
            var parent = folders.New();
            var first = folders.New(Path.Combine(parent, "first"));
            var second = folders.New(Path.Combine(parent, "second"));
            LogFolders.Write(first, x => x.WriteInfo("first"));
            LogFolders.Write(second, x => x.WriteInfo("second"));
            var viewer = NewViewer();
            Assert.Equal(2, (await Start(viewer, first, second)).LogModels.Count);

            LogFolders.Write(second, x => x.WriteInfo("new in second"));
            await RefreshUntil(viewer, "new in second");
            LogFolders.Write(first, x => x.WriteInfo("new in first"));
            await RefreshUntil(viewer, "new in first");
        }

        [Fact]
        public async Task LogViewerModel_AddsOnlyCompatibleFilesConsolidatesTheirDetailsAndStopsReadingAnUnwatchedFile()
        {
            var folder = folders.New();
            var file = LogFolders.Write(folder, x =>
            {
                x.WriteInfo("one");
                x.WriteWarning("two");
            });
            var notALog = Path.Combine(folder, "notes.txt");
            File.WriteAllText(notALog, "just text");
            var otherExtension = Path.Combine(folder, "copy.log");
            File.Copy(file, otherExtension);
            var viewer = NewViewer();
            // Started on no folders, so files only come in through AddLogFilesAsync.
            await Start(viewer);

            // Only the written log file is compatible. The plain text file fails, and so does the
            // copy, whose content is the same but whose name ends in .log.
            Assert.Equal(new[] { true, false, false }, new[] { file, notALog, otherExtension }.Select(viewer.IsFileCompatible));

            // The incompatible file is skipped without failing the call, so only the two entries
            // and the details of file come back.
            var added = await viewer.AddLogFilesAsync(new[] { file, notALog }, _ => { }, () => false);
            Assert.Equal(new[] { "one", "two" }, added.LogModels.Select(x => x.Message));
            Assert.Equal(new[] { file }, added.LogFileDetails.Select(x => x.FileName));

            // Details for a file the viewer does not hold are ignored. Those for file replace the
            // counted ones, so the refresh shows 42 entries, 0 warnings and 7 errors instead of 2
            // entries and 1 warning.
            await viewer.ConsolidateDetailsAsync(new[]
            {
                new LogFileDetails { FileName = "other.txt", NrOfLogModels = 1 },
                new LogFileDetails { FileName = file, NrOfLogModels = 42, NrOfErrors = 7 }
            });
            var details = (await viewer.RefreshAsync(() => false)).LogFileDetails.Single();
            Assert.Equal((42, 0, 7), (details.NrOfLogModels, details.NrOfWarnings, details.NrOfErrors));

            // After unwatching, a copy of an existing line appended to the file is not read, and
            // the file no longer appears in the details.
            await viewer.UnwatchFileAsync(file);
            File.AppendAllText(file, LogFileReader.ReadLines(file)[1] + Environment.NewLine);
            var refresh = await viewer.RefreshAsync(() => false);
            Assert.Empty(refresh.LogModels);
            Assert.Empty(refresh.LogFileDetails);
        }

        [Fact]
        public async Task LogViewerModel_ListsActiveFilesItDoesNotFollowAndResetsOrDeletesTheFilesItFollows()
        {
            var folder = folders.New();
            // Three files: closed is written and finished, the followed one stays in use in the
            // watched folder, and the other one stays in use in a folder the viewer does not
            // watch.
            var closed = LogFolders.Write(folder, x => x.WriteInfo("closed"));
            using var followed = LogFolders.StartGenerator(folder);
            new LogWriter("Followed", followed).WriteInfo("followed");
            var followedFile = LogFileReader.WaitForLineInFile(line => line.EndsWith(",followed", StringComparison.Ordinal), folder).File;
            var otherFolder = folders.New();
            using var other = LogFolders.StartGenerator(otherFolder);
            new LogWriter("Other", other).WriteInfo("other");
            var otherFile = LogFileReader.WaitForLineInFile(line => line.EndsWith(",other", StringComparison.Ordinal), otherFolder).File;

            var viewer = NewViewer();
            // The watched folder holds the closed and the followed file, hence two details.
            Assert.Equal(2, (await Start(viewer, folder)).LogFileDetails.Count);

            // Only files in use that the viewer does not follow count as active, so otherFile is
            // listed and the two in the watched folder are not.
            var active = await viewer.GetActiveLogFilesAsync();
            Assert.Contains(otherFile, active);
            Assert.DoesNotContain(followedFile, active);
            Assert.DoesNotContain(closed, active);

            // After the reset the viewer holds no files at all.
            await viewer.ResetAsync();
            Assert.Empty((await viewer.RefreshAsync(() => false)).LogFileDetails);

            await viewer.AddLogFilesAsync(new[] { closed }, _ => { }, () => false);
            // Only the file added back after the reset is held, so it is deleted while the
            // followed file stays.
            await viewer.DeleteLogFilesAsync();
            Assert.False(File.Exists(closed));
            Assert.True(File.Exists(followedFile));
            Assert.Empty((await viewer.RefreshAsync(() => false)).LogFileDetails);
        }

        [Fact]
        public async Task LogViewerModel_AtTheCounterLimitGivesOneFallbackPerFileAndStopsReadingIt()
        {
            var folder = folders.New();
            var files = Enumerable.Range(0, 2).Select(_ => LogFolders.Write(folder, x =>
            {
                x.WriteInfo("one");
                x.WriteInfo("two");
                x.WriteInfo("three");
            })).ToList();

            // Limit 1 admits one entry in total. Each file whose entry is refused gives one
            // fallback model naming it and is then no longer read, so six written entries come
            // back as one entry and two fallbacks.
            var start = await Start(NewViewer(new CompositeCounter { Limit = 1 }), folder);

            Assert.Equal(3, start.LogModels.Count);
            Assert.Equal(files.Select(x => "Too many messages, skipping " + x + ".").OrderBy(x => x),
                start.LogModels.OfType<FallbackLogModel>().Select(x => x.Message).OrderBy(x => x));
        }

        [Fact]
        public async Task GetPreview_CountsTheEntriesOfAFileWithoutFollowingIt()
        {
            var folder = folders.New();
            var file = LogFolders.Write(folder, x =>
            {
                x.Info(T0, "a");
                x.Warning(T0.AddSeconds(1), "b");
                x.Error(T0.AddSeconds(2), "c");
                // The continuation line belongs to the fatal entry, so five entries are counted,
                // not six.
                x.Fatal(T0.AddSeconds(3), "d" + Environment.NewLine + "continued");
                x.Info(T0.AddSeconds(4), "e");
            });
            var viewer = NewViewer();
            await Start(viewer);

            // The preview reads the file without adding it, so the refresh at the end has no file
            // details.
            var preview = viewer.GetPreview(file, () => false);

            Assert.True(preview.Succeeded, preview.Message);
            var value = preview.Value;
            Assert.Equal((T0.ToLocalTime(), T0.AddSeconds(4).ToLocalTime(), 5, 1, 1, 1),
                (value.FirstLogging, value.LastLogging, value.NrOfLogModels, value.NrOfWarnings, value.NrOfErrors, value.NrOfFatals));
            Assert.Equal($"5 {Strings.string_Items}, {value.FirstLogging} - {value.LastLogging}, 1 {Strings.string_Warnings}, 1 {Strings.string_Errors}, 1 {Strings.string_Fatals}.",
                value.Description);
            Assert.Empty((await viewer.RefreshAsync(() => false)).LogFileDetails);
        }

        [Fact]
        public async Task GetPreview_FailsForAMissingFileOrWhenCancelledAndHasNoContentForAHeaderOnlyFile()
        {
            var folder = folders.New();
            var headerOnly = Path.Combine(folder, "empty.txt");
            // A file holding only the header line has no entries, so the preview succeeds with the
            // NoContent description. With a cancel callback that returns true, the preview fails
            // with Cancelled instead.
            File.WriteAllText(headerOnly, LogModelUtils.GetHeader(AllColumns) + Environment.NewLine);
            var missing = Path.Combine(folder, "missing.txt");
            var viewer = NewViewer();
            await Start(viewer);

            var failed = viewer.GetPreview(missing, () => false);
            Assert.Equal((false, Strings.string_FileNotExist.FormatInvariant(missing)), (failed.Succeeded, failed.Message));
            var cancelled = viewer.GetPreview(headerOnly, () => true);
            Assert.Equal((false, Strings.string_Cancelled), (cancelled.Succeeded, cancelled.Message));
            var empty = viewer.GetPreview(headerOnly, () => false);
            Assert.Equal((true, Strings.string_NoContent), (empty.Succeeded, empty.Value.Description));
        }

        [Fact]
        public async Task FilterSortAppendAndExport_GiveTheSelectedEntriesInACsvFile()
        {
            var models = await ReadFourEntries();
            var exportFolder = folders.New();

            // The bracketed prefix restricts disk to one field, while done matches anywhere. The
            // three entries from the second on pass; "service started" does not.
            var filter = LogModelUtils.CreateExpression("[C]disk | done");
            // Sorting by Severity with true puts Error, Warning and Info in that order here,
            // giving disk failed, disk almost full, Disk check done.
            var sorted = models.Where(filter.Evaluate).Sort(nameof(ILogModel.Severity), true, 2);
            var target = new List<ILogModel>(models.Take(1));
            // The sorted models are appended after the one already in target, and Index is
            // renumbered 0 to 3 across the whole list.
            target.AddLogModels(sorted);
            // true writes CSV, and the rows come out in time-stamp order, the order of models
            // rather than target's severity order.
            var files = await target.ExportLoggingAsync(new[] { "Message", "Severity", "TimeStamp" }, exportFolder, "export", true, false, false, () => false, _ => { });

            Assert.Equal(new[] { "service started", "disk failed", "disk almost full", "Disk check done" }, target.Select(x => x.Message));
            Assert.Equal(new[] { 0, 1, 2, 3 }, target.Select(x => x.Index));
            Assert.Equal(new[] { Path.Combine(exportFolder, "export_001.csv") }, files);
            var lines = File.ReadAllLines(files.Single());
            Assert.Equal("Date,Time,Severity,Message", lines[0]);
            Assert.Equal(models.Select(x => x.TimeStamp.ToString(LogModelConstants.LogTimeStampFormatWithTimeZone) + "," + x.Severity + "," + x.Message), lines.Skip(1));
        }

        [Fact]
        public async Task Evaluate_MatchesTheWholeEntryIgnoringCaseAndIdsOnlyWhenEqual()
        {
            var models = await ReadFourEntries();
            var processId = System.Diagnostics.Process.GetCurrentProcess().Id;
            string[] Matches(string filter) => models.Where(LogModelUtils.CreateExpression(filter).Evaluate).Select(x => x.Message).ToArray();

            // The whole entry holds the class name and the severity, too.
            Assert.Equal(new[] { "disk almost full", "Disk check done" }, Matches("DISK & !error"));
            // Ids match only when equal: appending a 0 to the process id matches nothing, and an
            // unknown field name in brackets matches nothing either.
            Assert.Equal(models.Select(x => x.Message), Matches($"[ProcessId]{processId}"));
            Assert.Empty(Matches($"[ProcessId]{processId}0"));
            Assert.Empty(Matches("[Unknown]disk"));
        }

        [Fact]
        public async Task ExportLoggingAsync_WritesTheSameColumnsUnderTheHeaderAsCsvAndAsText()
        {
            var models = await ReadFourEntries();
            var exportFolder = folders.New();

            var csv = await models.ExportLoggingAsync(AllColumns, exportFolder, "csv", true, false, false, () => false, _ => { });
            // The same columns with false write a text file, whose lines must equal the CSV file's
            // lines.
            var text = await models.ExportLoggingAsync(AllColumns, exportFolder, "text", false, false, false, () => false, _ => { });

            var csvLines = File.ReadAllLines(csv.Single());
            Assert.Equal("Date,Time,FileName,Originator,Category,ClassName,Audience,Severity,ProcessId,ThreadId,Message", csvLines[0]);
            Assert.Equal(models.Select(x => x.ToString(AllColumns)), csvLines.Skip(1));
            // File name is the third field, after Date and Time.
            Assert.Equal(models[0].FileName, csvLines[1].Split(',')[2]);
            Assert.Equal(csvLines, File.ReadAllLines(text.Single()));
        }

        [Fact]
        public async Task ExportLoggingAsync_SplitsInFilesOf100000EntriesZippedAndFlaggedOnly()
        {
            // 100002 entries in reverse time order, where only index 0 is not flagged. That leaves
            // 100001 to export, split after 100000 and written in ascending time order, so the
            // second file holds only 100001.
            var models = Enumerable.Range(0, 100002).Select(index =>
            {
                var model = new LogModel(0, T0.AddSeconds(index)) { Flagged = index > 0 };
                model.AppendMessage(index.ToString(CultureInfo.InvariantCulture), true);
                return model;
            }).Reverse().ToList();
            var exportFolder = folders.New();

            // The two true arguments select zipping and flagged-only export, and the returned
            // names are the entry names inside export.zip.
            var files = await models.ExportLoggingAsync(new[] { "Message" }, exportFolder, "export", false, true, true, () => false, _ => { });

            Assert.Equal(new[] { "export_001.txt", "export_002.txt" }, files);
            var unzipped = folders.New();
            ZipFile.ExtractToDirectory(Path.Combine(exportFolder, "export.zip"), unzipped);
            string[] Read(string entry) => File.ReadAllLines(Path.Combine(unzipped, entry));

            Assert.Equal(new[] { "Message" }.Concat(Enumerable.Range(1, 100000).Select(x => x.ToString(CultureInfo.InvariantCulture))), Read("export_001.txt"));
            Assert.Equal(new[] { "Message", "100001" }, Read("export_002.txt"));
        }

        [Fact]
        public async Task GetSummaryAsync_CountsOneMessageOfOneClassWithItsAverageIntervalAndDeviation()
        {
            var folder = folders.New();
            LogFolders.Write(folder, log =>
            {
                log.Info(T0, "tick", "Poller");
                log.Info(T0.AddSeconds(1), "tick", "Other");
                log.Info(T0.AddSeconds(2), "tick", "Poller");
                log.Info(T0.AddSeconds(3), "tock", "Poller");
                log.Info(T0.AddSeconds(6), "tick", "Poller");
            });
            var models = (await Start(NewViewer(), folder)).LogModels;
            // The statistics run on their own dispatcher, which is registered on the test's
            // dispose stack.
            var statistics = new LogModelsStatistics(disposeStack, new Dispatcher(disposeStack, "Statistics", "Statistics"));

            // The summary for the last model counts the Poller ticks at T0, +2 s and +6 s, which
            // is three. The intervals are 2 s and 4 s, giving a mean of 3 s and a deviation of 1
            // s.
            var summary = await statistics.GetSummaryAsync(models, models.Last());

            var first = T0.ToLocalTime().ToString(CultureInfo.CurrentUICulture);
            var last = T0.AddSeconds(6).ToLocalTime().ToString(CultureInfo.CurrentUICulture);
            Assert.Equal($"{Strings.string_LoggedTimes.FormatInvariant(3)} {Strings.string_LoggedFirstLast.FormatInvariant(first, last)} " +
                         $"{Strings.string_Label_AverageInterval} {TimeSpan.FromSeconds(3).Format()}, {Strings.string_Label_StandardDeviation} {TimeSpan.FromSeconds(1).Format()}.", summary);
        }

        [Fact]
        public void GetMessageAndClassName_TakesTheLeadingClassNameAlsoWhenNothingFollowsIt()
        {
            // A leading bracketed name is taken as the class and the text after the space as the
            // message. With nothing after the bracket, the message is empty.
            Assert.Equal(("bar", "Foo"), LogModelUtils.GetMessageAndClassName("[Foo] bar"));
            Assert.Equal((string.Empty, "Foo"), LogModelUtils.GetMessageAndClassName("[Foo]"));
        }
    }
}
