/*
 * Timer that ticks from a dedicated background thread instead of a system timer. The base class
 * calls Start, which builds a SleepThread that polls roughly every 10 ms. Once the interval has
 * passed, the thread runs a callback that records a timestamp and then invokes the user function
 * on the dispatcher at the configured priority. Stop disposes the thread object, which only raises
 * a flag, so the thread exits at its next poll.
 */
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispose;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Tasks
{
    public sealed class SleepTimer : TimerBase
    {
        private SleepThread Timer { get; set; }

        public SleepTimer(IDisposeStack disposeStack, IDispatcher dispatcher, string id, string name, DispatcherPriority priority = DispatcherPriority.AfterRender)
            : base(disposeStack, dispatcher, id, name, priority)
        {
        }

        /// <summary>
        /// Zero while no thread exists, that is before Start or after Stop.
        /// </summary>
        protected override TimeSpan GetInterval() => Timer?.Interval ?? TimeSpan.Zero;

        protected override void Start(Func<Task> function, TimeSpan interval)
        {
            Timer = new SleepThread(DisposeStack, Name, interval,
                                    () =>
                                    {
                                        // The base class sets IsStarted only after Start returns,
                                        // so a tick before then is dropped. The check is repeated
                                        // inside the dispatched call because the timer may be
                                        // stopped or disposed while that call waits in the queue.
                                        if (IsDisposed || !IsStarted)
                                        {
                                            return;
                                        }

                                        AddTimeStamp();
                                        Dispatcher.Invoke(async () =>
                                                          {
                                                              if (IsDisposed || !IsStarted)
                                                              {
                                                                  return;
                                                              }

                                                              await function();
                                                          }, Priority);
                                    });
        }

        protected override void Stop()
        {
            DisposeStack.DisposeItem(Timer);
            Timer = null;
        }

        /// <summary>
        /// Writes straight into the running thread's Interval, so the next poll compares against
        /// the new value.
        /// </summary>
        protected override void ChangeInterval(TimeSpan interval) => Timer.Interval = interval;

        #region Helper Class

        private sealed class SleepThread : DisposableObjectBase
        {
            #region Construction

            public SleepThread(IDisposeStack disposeStack, string name, TimeSpan interval, Action action) : base(disposeStack)
            {
                Name = name;
                Interval = interval;
                Action = action;
                // Starts last so Interval and Action are already assigned when the thread first
                // reads them.
                StartThread();
            }

            protected override void Dispose(bool disposing)
            {
                if (IsDisposed)
                {
                    return;
                }

                if (disposing)
                {
                    StopThread();
                }

                base.Dispose(disposing);
            }

            private void StartThread()
            {
                PulseThread = new Thread(() =>
                                         {
                                             Stopwatch sw = Stopwatch.StartNew();

                                             while (true)
                                             {
                                                 Task.Delay(10).Wait();
                                                 if (Stop)
                                                 {
                                                     break;
                                                 }

                                                 // Example with a 100 ms interval: the thread polls
                                                 // at about 10, 20, ... ms. The first poll where at
                                                 // least 100 ms have passed restarts the stopwatch
                                                 // and runs Action. Ticks therefore drift by up to
                                                 // one poll period, and the next interval counts from
                                                 // just before Action.
                                                 if (sw.Elapsed >= Interval)
                                                 {
                                                     sw.Reset();
                                                     sw.Start();
                                                     Action();
                                                 }
                                             }
                                         })
                             { IsBackground = true, Name = "Thread for Timer " + Name };
                PulseThread.Start();
            }

            private void StopThread() => Stop = true;

            #endregion

            #region Private

            private Action Action { get; }

            private Thread PulseThread { get; set; }

            private string Name { get; }

            private bool Stop { get; set; }

            public TimeSpan Interval { get; set; }

            #endregion
        }

        #endregion
    }
}
