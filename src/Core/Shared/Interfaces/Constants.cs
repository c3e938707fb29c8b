using System;

namespace Core.Shared.Interfaces
{
    public static class Constants
    {
        /// <summary>
        /// Timers poll every 10 ms, so a shorter interval can't be kept.
        /// </summary>
        public static TimeSpan MinimumTimerInterval { get; } = TimeSpan.FromMilliseconds(10);
    }
}
