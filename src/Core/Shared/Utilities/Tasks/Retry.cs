using System;
using System.Diagnostics;
using System.Threading;

namespace Core.Shared.Utilities.Tasks
{
    /// <summary>
    /// Polls a condition on the calling thread until it holds or a timeout passes.
    /// </summary>
    public static class Retry
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Checks the condition on subject at once and then every 50 ms; true as soon as it holds,
        /// false once timeout has passed without it holding (a zero timeout checks once). An
        /// exception from the condition propagates.
        /// </summary>
        public static bool RetryUntil<T>(T subject, Func<T, bool> condition, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                if (condition(subject))
                    return true;

                var remaining = timeout - stopwatch.Elapsed;
                if (remaining <= TimeSpan.Zero)
                    return false;

                Thread.Sleep(remaining < PollInterval ? remaining : PollInterval);
            }
        }
    }
}
