/*
 * Tests that a DebugMonitor receives strings another process writes with OutputDebugString, with
 * that sender's process id, for as long as it has been started more times than stopped. It also
 * checks that the debug log viewer turns such strings into log models with class, thread and
 * severity, that DebugEx and DebugLog write in the form the viewer decodes, and that IOUtils reads
 * a folder's free space. Each test builds its own monitor on a dispose stack and puts every
 * notification into a blocking queue, which the test drains with bounded waits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Process;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Generics;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Process;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// Debug output captured from other processes and from DebugLog, and the free space of a
    /// folder: the kernel32 and advapi32 calls go through the stand-in in stubs/Win32 here. The
    /// viewer's entries take their names from LogModel's one static cache, so this class shares a
    /// collection with LogViewerTests.
    /// </summary>
    [Collection(nameof(LogModel.LogModelCache))]
    public class DebugOutputTests : IDisposable
    {
        /// <summary>
        /// Holds the monitor and its association, so Dispose after each test tears both down.
        /// </summary>
        private readonly DisposeStack disposeStack = new();
        private readonly IDebugMonitor monitor;
        /// <summary>
        /// Filled on the monitor's notification thread and taken on the test thread; TryTake with a
        /// timeout waits for an item from that other thread.
        /// </summary>
        private readonly BlockingCollection<(DateTime timestamp, int processId, string message)> received = new();

        public DebugOutputTests()
        {
            Logging.Ensure();
            monitor = new DebugMonitor(disposeStack);
            monitor.Notifications.OnOutputDebugString.Associate(disposeStack, received.Add);
        }

        public void Dispose() => disposeStack.Dispose();

        /// <summary>
        /// Writes the text with OutputDebugString from another process, the sender of stubs/Win32.
        /// </summary>
        private static int Send(string text)
        {
            // The text is wrapped in quotes so that a text with spaces reaches the sender as one
            // argument.
            using var sender = System.Diagnostics.Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbwin-send"))
            {
                Arguments = "\"" + text + "\"",
                UseShellExecute = false
            });
            // A sender that has not exited within 15 s fails the test instead of hanging it.
            Assert.True(sender.WaitForExit(15000), "The sender did not end in time");
            Assert.Equal(0, sender.ExitCode);
            // The id is returned so that tests can compare it with the process id the monitor
            // reports.
            return sender.Id;
        }

        /// <summary>
        /// The monitor creates the DBWIN objects on its own thread after Start, and a debug string
        /// written before that is lost, as on Windows: send until one arrives.
        /// </summary>
        private void WaitUntilMonitoring()
        {
            // Each pass sends a probe and waits up to 100 ms for it, so within the 5 s limit many
            // probes are tried until monitoring has begun.
            for (var stopwatch = Stopwatch.StartNew(); stopwatch.Elapsed < Bounded.Timeout;)
            {
                Send("probe");
                if (received.TryTake(out var item, 100))
                {
                    Assert.Equal("probe", item.message);
                    return;
                }
            }

            Assert.Fail("The monitor did not start in time");
        }

        private (DateTime timestamp, int processId, string message) Next()
        {
            Assert.True(received.TryTake(out var item, Bounded.Timeout), "No debug output arrived in time");
            return item;
        }

        [Fact]
        public void DebugMonitor_ReceivesAnotherProcesssDebugStringUntilStoppedAsOftenAsStarted()
        {
            // Started twice: the first Stop leaves it running and only the second ends monitoring,
            // which the sends after each Stop show.
            monitor.Start();
            monitor.Start();
            WaitUntilMonitoring();

            var processId = Send("hello from another process");
            var (_, receivedProcessId, message) = Next();
            Assert.Equal(processId, receivedProcessId);
            Assert.Equal("hello from another process", message);

            monitor.Stop();
            Send("still started once");
            Assert.Equal("still started once", Next().message);

            monitor.Stop();
            Send("not received");
            // An empty queue after 500 ms is taken to mean the string was not received.
            Assert.False(received.TryTake(out _, 500));
        }

        [Fact]
        public async Task DebugLogViewerModel_DecodesClassThreadAndSeverityOfEachDebugString()
        {
            ILogViewerModel viewer = new DebugLogViewerModel(disposeStack, "Tests", new CompositeCounter(), monitor, 65536, false);
            // The viewer is never started by hand here, yet WaitUntilMonitoring succeeds, so
            // StartAsync starts the monitor itself; the file list is empty and progress is
            // ignored.
            await Bounded.Await(viewer.StartAsync(new LogModelCache(disposeStack, new DummyIndexedFileCache()), new LogModelFactory(), new string[0], Path.GetTempPath(), _ => { }));
            WaitUntilMonitoring();

            Send("[Reader] (T:12) >>disk failed");
            Send("[Writer] (T:7) <<out of memory");
            Send("no class at all");

            var models = new List<ILogModel>();
            // Refreshes until four models have arrived (the probe and the three sends) or the
            // timeout ends; each refresh returns only the models that are new, and the last
            // refresh being empty checks this.
            for (var stopwatch = Stopwatch.StartNew(); models.Count < 4 && stopwatch.Elapsed < Bounded.Timeout;)
            {
                models.AddRange((await viewer.RefreshAsync(() => false)).LogModels);
                // Waits off the viewer's dispatcher, where the await resumes.
                await Task.Delay(100);
            }

            // The probe from WaitUntilMonitoring comes first; removing it leaves the three sends
            // in order.
            Assert.Equal("probe", models[0].Message);
            models.RemoveAt(0);

            // ">>" decodes to Error and "<<" to Fatal, and the bracketed class, the thread tag and
            // the marker are stripped from the message; a string with none of these gets
            // Constants.Unknown, thread 0 and the default Debug.
            Assert.Equal(
                new[] { "Reader|12|Error|disk failed", "Writer|7|Fatal|out of memory", $"{Constants.Unknown}|0|Debug|no class at all" },
                models.Select(x => $"{x.ClassName}|{x.ThreadId}|{x.Severity}|{x.Message}"));
            Assert.Empty((await viewer.RefreshAsync(() => false)).LogModels);
        }

        [Fact]
        public async Task DebugLogViewerModel_OpenedAgainOnTheSameMonitorAfterTheFirstIsClosed_ReceivesTheDebugOutput()
        {
            // One LogModelCache serves both viewers, so the second starts on what the first left
            // behind.
            var cache = new LogModelCache(disposeStack, new DummyIndexedFileCache());
            var first = new DebugLogViewerModel(disposeStack, "First", new CompositeCounter(), monitor, 65536, false);
            await Bounded.Await(((ILogViewerModel)first).StartAsync(cache, new LogModelFactory(), new string[0], Path.GetTempPath(), _ => { }));
            // The first viewer is stopped and disposed before the second starts on the same
            // monitor, and the second must still receive the probe.
            await Bounded.Await(((ILogViewerModel)first).StopAsync());
            first.Dispose();

            ILogViewerModel second = new DebugLogViewerModel(disposeStack, "Second", new CompositeCounter(), monitor, 65536, false);
            await Bounded.Await(second.StartAsync(cache, new LogModelFactory(), new string[0], Path.GetTempPath(), _ => { }));
            WaitUntilMonitoring();

            var models = new List<ILogModel>();
            for (var stopwatch = Stopwatch.StartNew(); models.Count == 0 && stopwatch.Elapsed < Bounded.Timeout;)
            {
                models.AddRange((await second.RefreshAsync(() => false)).LogModels);
                await Task.Delay(100);
            }

            // FirstOrDefault makes an empty list fail as an unequal message instead of as an index
            // error.
            Assert.Equal("probe", models.FirstOrDefault()?.Message);
        }

        [Fact]
        public void DebugEx_WriteBeginWithEnd_ReachesTheMonitorAsABeginAndEndPair()
        {
            monitor.Start();
            WaitUntilMonitoring();

            // The begin line is written when the block opens and the end line, with the elapsed
            // time, when it is disposed; both carry the Unknown class and this thread's managed
            // id.
            using (DebugEx.WriteBeginWithEnd("timed block"))
            {
                Assert.Equal($"[{Constants.Unknown}] (T:{Thread.CurrentThread.ManagedThreadId}) timed block", Next().message);
            }

            var end = Next();
            // The end line is written by this test process, so it reports the current process id.
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, end.processId);
            Assert.StartsWith($"[{Constants.Unknown}] (T:{Thread.CurrentThread.ManagedThreadId}) timed block Elapsed Time: ", end.message);
        }

        [Fact]
        public void DebugLog_MarksErrorsAndFatalsAsTheViewerDecodesThem()
        {
            monitor.Start();
            WaitUntilMonitoring();
            ILog log = new DebugLog();

            // The third argument comes back as the class name that Decode strips first.
            log.Error(DateTime.UtcNow, "broken", "Disk");
            log.Fatal(DateTime.UtcNow, "gone", "Disk");

            Assert.Equal((Severity.Error, "broken"), Decode(Next().message));
            Assert.Equal((Severity.Fatal, "gone"), Decode(Next().message));

            // Decodes in the viewer's order: class name, then thread id, then severity from what
            // is left, with Debug as the default.
            static (Severity, string) Decode(string message)
            {
                var (withoutClassName, className) = LogModelUtils.GetMessageAndClassName(message);
                Assert.Equal("Disk", className);
                return LogModelUtils.GetSeverity(LogModelUtils.GetThreadId(withoutClassName).message, Severity.Debug);
            }
        }

        [Fact]
        public void GetDirectoryFreeSpace_IsTheFreeSpaceOfTheFoldersFileSystemAndZeroWhenItCannotBeRead()
        {
            var folder = Path.GetTempPath();

            var free = IOUtils.GetDirectoryFreeSpace(folder);

            using var df = System.Diagnostics.Process.Start(new ProcessStartInfo("df", $"-B1 --output=avail \"{folder}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // df prints a header line and then the available bytes, so the second line holds the
            // number.
            var available = ulong.Parse(df.StandardOutput.ReadToEnd().Split('\n')[1].Trim(), CultureInfo.InvariantCulture);
            Assert.True(df.WaitForExit(5000));
            // A 64 MB margin either way lets the free space change between the two reads.
            Assert.InRange((double)free, available - 64e6, available + 64e6);
            // A random folder name that does not exist gives 0.
            Assert.Equal(0UL, IOUtils.GetDirectoryFreeSpace(Path.Combine(folder, Guid.NewGuid().ToString("N"))));
        }
    }
}
