using System;
using System.IO;
using System.Linq;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Notifications;

/// <summary>
/// Starts the library as an application does: logging into the folder given on the command line,
/// a dispatcher with work posted and invoked on it, a notification, and an orderly shutdown.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var logFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "logs");

        using (var disposeStack = new DisposeStack())
        {
            // Logging comes first: dispatchers and notifications take their log when first built.
            LogFactory.Initialize<DefaultLogGenerator>(disposeStack, "Example", logFolder);
            var log = LogFactory.GetLog(typeof(Program));

            IDispatcher dispatcher = new Dispatcher(disposeStack, "Worker", "Example worker");
            dispatcher.Post(() => log.WriteInfo($"Posted work ran on thread {dispatcher.ThreadId}"));
            var sum = dispatcher.Invoke(() => Enumerable.Range(1, 10).Sum());
            log.WriteInfo($"Invoked work returned {sum}");

            var ticked = new Notification<int>("Ticked");
            using (ticked.NotificationItf.Associate(count => log.WriteInfo($"Notification raised with {count}")))
            {
                dispatcher.Raise(ticked.RaiseNotificationItf, 42);
                dispatcher.WaitForIdle();
            }

            using (log.WriteBeginWithEnd("Shutting down"))
            {
                log.WriteWarning("The dispose stack is disposed next, which flushes the log");
            }
        }

        var logFile = Directory.GetFiles(logFolder, "*.txt").OrderBy(File.GetLastWriteTimeUtc).Last();
        Console.WriteLine(logFile);
        foreach (var line in File.ReadAllLines(logFile))
        {
            Console.WriteLine(line);
        }

        return 0;
    }
}
