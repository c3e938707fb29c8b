/*
 * Tests the process, assembly, resource and web helpers against real counterparts: a child console
 * program compiled during the test run and started under mono, a throwaway library for the
 * assembly resolver, and a loopback HTTP server with canned responses. TestPrograms compiles C#
 * source through the compiler API into a temporary folder unique to this run, and builds the child
 * lazily so every process test shares one executable. LoopbackServer accepts connections on a
 * background loop and answers each request from a path-to-bytes table. A test fills that table
 * with Answer before it starts a download. Each test instance owns a DisposeStack, which xUnit
 * disposes after the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Process;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces.Security;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Process;
using Core.Shared.Utilities.Resources;
using Core.Shared.Utilities.Security;
using Core.Shared.Utilities.Web;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// Compiles small programs and libraries for the tests that need another process or an assembly
    /// of their own, into a temporary folder.
    /// </summary>
    internal static class TestPrograms
    {
        /// <summary>
        /// The GUID makes the folder unique to each run, so repeated or parallel runs never share
        /// compiled files, logs or downloads.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "Core.Shared.Utilities.Tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The child program: "process CODE" prints the process name, id and whether it runs once,
        /// then exits with CODE after a line on its input; "thread|dispatcher FOLDER TEXT" starts
        /// logging into FOLDER, installs the unhandled exception handler and throws TEXT on a thread
        /// or in a dispatcher post.
        /// </summary>
        private const string ChildSource = @"
using System;
using System.Threading;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Process;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args[0] == ""process"")
        {
            Console.WriteLine(ProcessUtils.GetProcessName());
            Console.WriteLine(ProcessUtils.GetProcessId());
            Console.WriteLine(ProcessUtils.SingleInstanceRunning());
            Console.ReadLine();
            return int.Parse(args[1]);
        }

        var stack = new DisposeStack();
        var generator = LogFactory.Initialize<DefaultLogGenerator>(stack, ""Child"", args[1]);
        new UnhandledExceptionHandler(stack, generator);
        if (args[0] == ""thread"")
        {
            new Thread(() => { throw new InvalidOperationException(args[2]); }).Start();
        }
        else
        {
            ((IDispatcher)new Dispatcher(stack, ""Child"", ""Child Dispatcher"")).Post(() => { throw new InvalidOperationException(args[2]); });
        }
        Thread.Sleep(10000);
        return 0;
    }
}";

        /// <summary>
        /// Lazy builds the child once, on first access. Its default thread-safe mode makes
        /// concurrent first readers wait for that single build.
        /// </summary>
        private static readonly Lazy<string> child = new(() => Build("Child" + Guid.NewGuid().ToString("N"), ChildSource, OutputKind.ConsoleApplication));

        public static string Child => child.Value;

        public static string Build(string name, string source, OutputKind kind, string folder = null)
        {
            folder ??= Folder;
            Directory.CreateDirectory(folder);
            // The fourth type pulls in the utilities library that the child source calls; the
            // others are framework assemblies.
            var references = new[] { typeof(object), typeof(Uri), typeof(Enumerable), typeof(LogFactory) }
                .Select(type => MetadataReference.CreateFromFile(type.Assembly.Location));
            // A console build gets ".exe" and a library gets ".dll", so Start and Assembly.Load
            // find the file under the expected name.
            var path = Path.Combine(folder, name + (kind == OutputKind.ConsoleApplication ? ".exe" : ".dll"));
            var result = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) }, references, new CSharpCompilationOptions(kind)).Emit(path);
            // The compiler diagnostics go into the assertion message, so a failed build shows its
            // errors in the test output.
            Assert.True(result.Success, string.Join(Environment.NewLine, result.Diagnostics));
            return path;
        }

        /// <summary>
        /// Starts the child under mono, finding the library and its packages in the test's own folder.
        /// </summary>
        public static System.Diagnostics.Process Start(params string[] arguments)
        {
            // The child's path comes first, then the arguments. Each one is wrapped in double
            // quotes, so a folder path containing spaces stays a single argument.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Child }.Concat(arguments).Select(a => "\"" + a + "\"")))
            {
                // Shell execution must be off for redirection. Input is redirected so a test can
                // release the waiting child with one line, and output so a test can read what the
                // child prints.
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The compiled child sits in the temporary folder, away from the libraries it
            // references, so mono is pointed at the test's own folder.
            start.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
            return System.Diagnostics.Process.Start(start);
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers each path with a fixed response and then closes the
    /// connection.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Url reads the real port from LocalEndpoint once
        /// the listener has started.
        /// </summary>
        private TcpListener Listener { get; } = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Answer writes this dictionary and handler tasks read it, so tests register every
        /// response before they issue a request.
        /// </summary>
        private Dictionary<string, byte[]> Responses { get; } = new();

        public LoopbackServer()
        {
            Listener.Start();
            Task.Run(Serve);
        }

        public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)Listener.LocalEndpoint).Port}/{path}";

        public void Answer(string path, string status, string headers, byte[] body)
        {
            // Example: Answer("plain", "200 OK", "", 10-byte body) gives "HTTP/1.1 200
            // OK\r\nContent-Length: 10\r\nConnection: close\r\n\r\n" followed by the body. Extra
            // headers must each end in "\r\n".
            var head = $"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n{headers}\r\n";
            Responses[path] = Encoding.ASCII.GetBytes(head).Concat(body).ToArray();
        }

        /// <summary>
        /// The loop ends when the pending accept throws, which happens after Dispose stops the
        /// listener.
        /// </summary>
        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await Listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Each connection is handled on its own task, so a slow or cancelled download
                // never holds up the next accept.
                _ = Task.Run(() => Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var request = new List<byte>();
                    // Reads one byte at a time until the headers end with a blank line; a request
                    // body is never read.
                    while (!Encoding.ASCII.GetString(request.ToArray()).EndsWith("\r\n\r\n"))
                    {
                        var next = stream.ReadByte();
                        // ReadByte returns -1 when the client closes the connection before the
                        // headers are complete.
                        if (next < 0) return;
                        request.Add((byte)next);
                    }

                    // The path is the second token of the request line without its leading slash,
                    // so "GET /file HTTP/1.1" gives "file".
                    var path = Encoding.ASCII.GetString(request.ToArray()).Split(' ')[1].TrimStart('/');
                    // A path with no registered answer gets an empty 404; the download theory's
                    // null case relies on this.
                    var response = Responses.TryGetValue(path, out var found) ? found : Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(response, 0, response.Length);
                }
                catch (Exception)
                {
                    // The client hung up early (a cancelled download).
                }
            }
        }

        public void Dispose() => Listener.Stop();
    }

    public class ProcessAndWebTests : IDisposable
    {
        private readonly DisposeStack disposeStack = new();

        public ProcessAndWebTests()
        {
            Logging.Ensure();
        }

        public void Dispose() => disposeStack.Dispose();

        /// <summary>
        /// Each call makes a fresh subfolder, so log files or downloads from one test are never
        /// seen by another.
        /// </summary>
        private static string NewFolder()
        {
            var folder = Path.Combine(TestPrograms.Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void CommandLineArguments_ReadsNamedValuesCaseInsensitively_AndKeepsTheRest()
        {
            // Trace: "-Width=700" matches "WIDTH" regardless of case. For "-Query=a=b" the value
            // is everything after the first '=', so "a=b". "tall" does not parse as an int and
            // "Smarch" is not a DayOfWeek, so both give the caller's default. "file.txt" and
            // "-flag" carry no value and are kept as unrecognized.
            ICommandLineArguments arguments = new Process.CommandLineArguments(new[] { "-Width=700", "file.txt", "-day=Friday", "-Query=a=b", "-flag", "-height=tall", "-month=Smarch" });

            Assert.Equal(700, arguments.GetArgumentValue("WIDTH", 0));
            Assert.Equal(DayOfWeek.Friday, arguments.GetArgumentValue("Day", DayOfWeek.Monday));
            Assert.Equal("a=b", arguments.GetArgumentValue("query", ""));
            Assert.Equal(5, arguments.GetArgumentValue("height", 5));
            Assert.Equal(DayOfWeek.Monday, arguments.GetArgumentValue("month", DayOfWeek.Monday));
            Assert.Equal(3, arguments.GetArgumentValue("missing", 3));
            Assert.Equal(new[] { "file.txt", "-flag" }, arguments.UnrecognizedArguments);
            // Two keys that differ only in case count as a duplicate and are refused.
            Assert.Throws<ArgumentException>(() => new Process.CommandLineArguments(new[] { "-a=1", "-A=2" }));
        }

        [Fact]
        public void SingleInstance_TheFirstRegisters_TheSecondAttachesAndRequestsAStop()
        {
            // The GUID keeps this instance id apart from every other run and test.
            var id = "Core.Shared.Utilities.Tests." + Guid.NewGuid().ToString("N");
            var first = new SingleInstance(disposeStack, id);
            var second = new SingleInstance(disposeStack, id);

            Assert.True(first.Register());
            Assert.True(second.Attach());
            Assert.False(first.StopRequested());

            // The request holds the mutex, so it is made on a thread of its own that lives on
            // until the test has looked.
            var requested = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var taken = false;
            var requester = new Thread(() =>
            {
                taken = second.RequestToStop();
                requested.Set();
                // The wait is bounded, so the thread cannot hang forever if the test fails before
                // it calls release.
                release.Wait(Bounded.Timeout);
            });
            requester.Start();
            Bounded.Wait(requested);

            Assert.True(taken);
            Assert.True(first.StopRequested());
            release.Set();
            // Joining after release makes the thread that made the request finish before the test
            // returns and its stack disposes the instances.
            requester.Join();
        }

        [Fact]
        public void ProcessEx_OnAChild_GivesItsNameAndId_AndRaisesExitedWithItsExitCode()
        {
            var expectedName = Path.GetFileNameWithoutExtension(TestPrograms.Child);
            // The child prints three lines and then blocks reading its input, so it is still alive
            // while ProcessEx is built and subscribed.
            var child = TestPrograms.Start("process", "7");
            try
            {
                var lines = new List<string>();
                for (var i = 0; i < 3; i++)
                {
                    var line = child.StandardOutput.ReadLineAsync();
                    // Each read is bounded, so a child that never starts fails the test instead of
                    // hanging it.
                    Assert.True(line.Wait(TimeSpan.FromSeconds(10)), "The child did not answer in time");
                    lines.Add(line.Result);
                }

                // What ProcessUtils says inside the child.
                Assert.Equal(new[] { expectedName, child.Id.ToString(), "True" }, lines);

                // Seen from outside, Mono names a managed process after its runtime.
                var name = System.Diagnostics.Process.GetProcessById(child.Id).ProcessName;
                // The child is still waiting for input here, so Exited cannot fire before the
                // handler is attached.
                var process = new ProcessEx(disposeStack, child);
                var exited = new ManualResetEventSlim();
                (int, string, int) exitedArgument = default;
                process.Exited.Associate(disposeStack, argument =>
                {
                    exitedArgument = argument;
                    exited.Set();
                });
                Assert.Equal(name, process.ProcessNameWithoutExe);
                Assert.Equal(child.Id, process.ProcessId);

                // This line ends the child's ReadLine, and it then exits with the code given on
                // its command line, 7.
                child.StandardInput.WriteLine();

                Bounded.Wait(exited);
                // The Exited argument carries the process id, the name seen from outside and the
                // exit code.
                Assert.Equal((child.Id, name, 7), exitedArgument);
                Assert.Equal(7, process.ExitCode);
            }
            finally
            {
                // Kills the child if an assertion failed before it was released, so no stray
                // process outlives the test.
                if (!child.HasExited) child.Kill();
            }
        }

        [Theory]
        [InlineData("thread", "An UnhandledException occurred:")]
        [InlineData("dispatcher", "An UnhandledException occurred in Child Dispatcher:")]
        public void UnhandledExceptionHandler_LogsTheExceptionAndExitsTheProcess(string where, string logged)
        {
            var folder = NewFolder();
            var text = "unhandled " + Guid.NewGuid().ToString("N");
            // The child logs into its own new folder and throws the unique text, so the log search
            // below matches only this run.
            var child = TestPrograms.Start(where, folder, text);
            try
            {
                Assert.True(child.WaitForExit(10000), "The child did not exit in time");
                // Left alone, the child sleeps 10 s and returns 0, so exiting in time with 255
                // shows that the handler ended the process.
                Assert.Equal(255, child.ExitCode);

                // Reads every .txt file under the folder, including subfolders, and joins their
                // lines, so the assertions hold wherever the log file is placed.
                var log = string.Join(Environment.NewLine, Directory.GetFiles(folder, "*.txt", SearchOption.AllDirectories).SelectMany(LogFileReader.ReadLines));
                Assert.Contains(logged, log);
                Assert.Contains(text, log);
            }
            finally
            {
                if (!child.HasExited) child.Kill();
            }
        }

        [Fact]
        public void AssemblyResolver_LoadsAnAssemblyFromAnExtraFolder()
        {
            var folder = NewFolder();
            var name = "Resolvable" + Guid.NewGuid().ToString("N");
            // The library goes into a new folder off the normal probing path, so Assembly.Load by
            // simple name can succeed only through the resolver.
            var path = TestPrograms.Build(name, "public static class Probe { public static string Hello => \"hello\"; }", OutputKind.DynamicallyLinkedLibrary, folder);

            new AssemblyResolver(disposeStack, folder);
            var assembly = Assembly.Load(name);

            Assert.Equal(path, assembly.Location);
            Assert.Equal("hello", assembly.GetType("Probe").GetProperty("Hello").GetValue(null));
        }

        [Fact]
        public async Task DownloadFileAsync_SavesTheBodyUnderTheNameTheServerGives_AndReportsProgress()
        {
            using var server = new LoopbackServer();
            // 300 KiB of bytes counting 0 to 255 repeatedly, because the (byte) cast keeps the low
            // 8 bits.
            var body = Enumerable.Range(0, 300 * 1024).Select(i => (byte)i).ToArray();
            // The header name is lower-case here and capitalized in the cancel test, so the header
            // must be matched regardless of case.
            server.Answer("file", "200 OK", "content-disposition: attachment; filename=\"data.bin\"\r\n", body);
            var folder = NewFolder();
            var progress = new List<double>();

            // The third argument is the cancel check: false lets the download run, and the cancel
            // test returns true to get the empty model.
            var download = WebRequestUtils.DownloadFileAsync(server.Url("file"), details => progress.Add(details.Percentage), () => false, targetPath: folder);
            await Bounded.Await(download);

            // Bounded.Await above has already bounded the wait, so this await only takes the
            // finished result.
            var saved = await download;
            Assert.Equal(Path.Combine(folder, "data.bin"), saved.Name);
            Assert.Equal(body, File.ReadAllBytes(saved.Name));
            Assert.Equal(100, progress.Last());
            // Progress must never go backwards; it is compared with a sorted copy of itself.
            Assert.Equal(progress.OrderBy(p => p), progress);
        }

        [Fact]
        public async Task DownloadFileAsync_ToAGivenName_NeedsNoContentDisposition()
        {
            using var server = new LoopbackServer();
            server.Answer("plain", "200 OK", "", Encoding.ASCII.GetBytes("plain body"));
            var target = Path.Combine(NewFolder(), "given.txt");

            // With targetFileName given, the file is saved under that name even though the
            // response has no Content-Disposition.
            var download = WebRequestUtils.DownloadFileAsync(server.Url("plain"), _ => { }, () => false, targetFileName: target);
            await Bounded.Await(download);

            Assert.Equal(target, (await download).Name);
            Assert.Equal("plain body", File.ReadAllText(target));
        }

        [Fact]
        public async Task DownloadFileAsync_Cancelled_GivesTheEmptyModel()
        {
            using var server = new LoopbackServer();
            server.Answer("file", "200 OK", "Content-Disposition: attachment; filename=\"data.bin\"\r\n", new byte[1024 * 1024]);

            var download = WebRequestUtils.DownloadFileAsync(server.Url("file"), _ => { }, () => true, targetPath: NewFolder());
            await Bounded.Await(download);

            Assert.True((await download).IsEmpty);
        }

        [Theory]
        [InlineData("", typeof(InvalidOperationException))]
        [InlineData("Content-Disposition: attachment; filename=\"..\"\r\n", typeof(InvalidOperationException))]
        [InlineData(null, typeof(WebException))]
        public async Task DownloadFileAsync_FailsOnAResponseWithoutUsableContent(string headers, Type expected)
        {
            using var server = new LoopbackServer();
            // Cases: "" sends no file name and no target name is given; a ".." file name is
            // refused; null registers no answer, so the server's 404 surfaces as a WebException.
            if (headers != null) server.Answer("file", "200 OK", headers, Encoding.ASCII.GetBytes("body"));

            var download = WebRequestUtils.DownloadFileAsync(server.Url("file"), _ => { }, () => false, targetPath: NewFolder());
            await Bounded.Await(download);

            // Record.ExceptionAsync returns the exception instead of throwing it, so the test can
            // check its exact type.
            Assert.IsType(expected, await Record.ExceptionAsync(() => download));
        }

        [Fact]
        public void SecurityDetailsProvider_GivesTheCurrentUserAndWhetherItIsElevated()
        {
            ISecurityDetailsProvider provider = new SecurityDetailsProvider();

            var (name, elevated) = provider.GetCurrentIdentityDetails();

            Assert.Equal(Environment.UserName, name);
            // The test expects elevation to be reported exactly when the current user name is
            // "root".
            Assert.Equal(Environment.UserName == "root", elevated);
        }

        [Fact]
        public void ResourceLoader_LoadsAnEmbeddedResourceOfTheLibrary_AndNullForAMissingOne()
        {
            var bytes = ResourceLoader.LoadBytes("Strings.resources", nameSpace: "Core.Shared.Translations");
            using var reader = new ResourceReader(new MemoryStream(bytes));
            // The loaded bytes are parsed as a resources file, so a bad or partial load fails here
            // before the value comparison.
            var strings = reader.Cast<DictionaryEntry>().ToDictionary(entry => (string)entry.Key, entry => entry.Value);

            Assert.Equal(Strings.string_URL_NoValidContent, strings[nameof(Strings.string_URL_NoValidContent)]);
            Assert.Contains(Strings.string_URL_NoValidContent, ResourceLoader.LoadString("Strings.resources", typeof(Strings).Assembly, "Core.Shared.Translations"));
            // A resource name that does not exist gives null rather than an exception, for both
            // bytes and strings.
            Assert.Null(ResourceLoader.LoadBytes("Missing.resources"));
            Assert.Null(ResourceLoader.LoadString("Missing.resources", typeof(Strings).Assembly, "Core.Shared.Translations"));
        }

        [Fact]
        public void ThreadUtils_TellWhetherTheCallerIsOnAThread_AndCallerFormatsWhereACallCameFrom()
        {
            var current = Thread.CurrentThread;
            // This thread is never started; the checks only compare it with the calling thread.
            var other = new Thread(() => { });

            Assert.True(current.AmIOnYourThread());
            Assert.False(other.AmIOnYourThread());
            current.ThrowWhenIAmNotOnYourThread();
            other.ThrowWhenIAmOnYourThread();
            Assert.Throws<InvalidOperationException>(() => other.ThrowWhenIAmNotOnYourThread());
            Assert.Throws<InvalidOperationException>(() => current.ThrowWhenIAmOnYourThread());
            // Caller.From formats the parts as "file, line N, member."
            Assert.Equal("a.cs, line 12, Run.", Caller.From("a.cs", 12, "Run"));
        }
    }
}
