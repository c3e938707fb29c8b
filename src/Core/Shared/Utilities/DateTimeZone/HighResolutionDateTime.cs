/*
 * Hands out UTC timestamps that strictly increase across calls, even when calls share one clock
 * tick or the clock steps back. The last issued tick is read and written under one lock. A system
 * time change resets it to the current clock. Both event handlers are removed again at process
 * exit.
 */
using Microsoft.Win32;
using System;

namespace Core.Shared.Utilities.DateTimeZone
{
    public static class HighResolutionDateTime
    {
        #region Construction & Destruction

        static HighResolutionDateTime()
        {
            // Seeds the floor with the current clock, so the first NowInUTC is never earlier than
            // this moment.
            _lastTimeStamp = DateTime.UtcNow.Ticks;

            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            SystemEvents.TimeChanged += OnTimeChanged;
        }

        private static void OnProcessExit(object sender, EventArgs eventArgs)
        {
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            SystemEvents.TimeChanged -= OnTimeChanged;
        }

        #endregion

        #region Private

        private static readonly object Synchronization = new object();

        private static long _lastTimeStamp;

        private static void OnTimeChanged(object sender, EventArgs eventArgs)
        {
            lock (Synchronization)
            {
                _lastTimeStamp = DateTime.UtcNow.Ticks;
            }
        }

        #endregion

        #region Time

        public static DateTime NowInUTC
        {
            get
            {
                long original, newValue;
                lock (Synchronization)
                {
                    original = _lastTimeStamp;
                    // Example: the last issued tick is 100 and the clock reads 100 or 90 (stepped
                    // back), so 100 is kept and the next step makes it 101; if the clock reads
                    // 150, 150 is returned as is.
                    newValue = Math.Max(DateTime.UtcNow.Ticks, original);

                    if (newValue == original)
                    {
                        newValue++;
                    }

                    _lastTimeStamp = newValue;
                }

                return new DateTime(newValue, DateTimeKind.Utc);
            }
        }

        public static DateTime Now => NowInUTC.ToLocalTime();

        #endregion
    }
}
