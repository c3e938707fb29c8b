using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    /// <summary>
    /// Every wait on a dispatcher, timer or task fails the test after a few seconds instead of hanging.
    /// </summary>
    internal static class Bounded
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Runs a blocking call (Invoke, Suspend, WaitForIdle) on the pool and waits for it with the timeout.
        /// </summary>
        public static void Run(Action action) => Assert.True(Task.Run(action).Wait(Timeout), "The call did not return in time");

        public static void Wait(ManualResetEventSlim signal) => Assert.True(signal.Wait(Timeout), "The signal was not set in time");

        /// <summary>
        /// Waits for the task to end (also when it faults) without observing its result.
        /// </summary>
        public static async Task Await(Task task) => Assert.Same(task, await Task.WhenAny(task, Task.Delay(Timeout)));
    }
}
