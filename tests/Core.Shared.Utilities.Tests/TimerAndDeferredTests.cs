/*
 * Tests a sleep-based timer and deferred actions, which run a callback once after a delay. Each
 * test gets one dispatcher thread, and creates its timers and deferred actions against the same
 * dispose stack. Events set inside the callbacks let the test thread wait for a run. Fixed sleeps
 * after that give any further run time to show up in the counters.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Interfaces.Tasks;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.MVVM;
using Core.Shared.Utilities.Tasks;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    public class TimerAndDeferredTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own stack and
        /// dispatcher, released in Dispose.
        /// </summary>
        private readonly DisposeStack disposeStack;
        private readonly IDispatcher dispatcher;

        public TimerAndDeferredTests()
        {
            Logging.Ensure();
            disposeStack = new DisposeStack();
            dispatcher = new Dispatcher(disposeStack, "Timer", "Timer Dispatcher");
        }

        public void Dispose() => disposeStack.Dispose();

        [Fact]
        public void SleepTimer_TicksOnTheDispatcherUntilStopped()
        {
            ITimer timer = new SleepTimer(disposeStack, dispatcher, "Ticker", "Ticker");
            var ticks = 0;
            var wrongThread = false;
            var threeTicks = new ManualResetEventSlim();

            timer.Start(() =>
            {
                // The compound OR latches the flag, so a single tick off the dispatcher thread
                // keeps it true.
                wrongThread |= Thread.CurrentThread.ManagedThreadId != dispatcher.ThreadId;
                // Interlocked.Increment returns the new count, so only the third tick sets the
                // event.
                if (Interlocked.Increment(ref ticks) == 3) threeTicks.Set();
            }, TimeSpan.FromMilliseconds(50));

            Bounded.Wait(threeTicks);
            timer.Stop();
            // A tick already running on the dispatcher finishes before this returns.
            Bounded.Run(dispatcher.WaitForIdle);
            // The count is read only once the dispatcher is idle, so a tick queued before Stop is
            // already included. The 250 ms sleep spans five 50 ms intervals, so any later tick
            // would change the count.
            var ticksAtStop = Volatile.Read(ref ticks);
            Thread.Sleep(250);

            Assert.False(wrongThread);
            Assert.Equal(ticksAtStop, Volatile.Read(ref ticks));
        }

        [Fact]
        public void SleepTimer_RefusesATooShortIntervalAndASecondStart()
        {
            ITimer timer = new SleepTimer(disposeStack, dispatcher, "Refusing", "Refusing");
            // One tick below the minimum is the largest interval that must still be refused.
            var tooShort = Core.Shared.Interfaces.Constants.MinimumTimerInterval - TimeSpan.FromTicks(1);

            Assert.Throws<ArgumentOutOfRangeException>(() => timer.Start(() => { }, tooShort));
            // A refused Start must leave the timer unstarted, so the next Start counts as the
            // first.
            Assert.False(timer.IsStarted);

            // The 10 s interval keeps the callback from running during the test.
            timer.Start(() => { }, TimeSpan.FromSeconds(10));
            Assert.Throws<InvalidOperationException>(() => timer.Start(() => { }, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void DeferredAction_RunsOnceAfterTheDelayOfTheLastDefer()
        {
            var runs = 0;
            var ran = new ManualResetEventSlim();
            IDeferredAction deferred = DeferredAction.Create(disposeStack, () =>
            {
                Interlocked.Increment(ref runs);
                ran.Set();
            }, TimeSpan.FromMilliseconds(100));

            // Defers at about 0, 30 and 60 ms all fall inside the 100 ms delay. Timing from the
            // first defer would fire near 40 ms after the last one, which the 90 ms check rejects.
            deferred.Defer();
            Thread.Sleep(30);
            deferred.Defer();
            Thread.Sleep(30);
            deferred.Defer();
            var sinceLastDefer = Stopwatch.StartNew();

            Bounded.Wait(ran);
            Assert.True(sinceLastDefer.ElapsedMilliseconds >= 90, $"Ran after {sinceLastDefer.ElapsedMilliseconds} ms");
            Thread.Sleep(250);
            Assert.Equal(1, Volatile.Read(ref runs));
        }

        [Fact]
        public void DeferredAction_AbortCancelsThePendingRun()
        {
            var runs = 0;
            // No default delay is given here, so Defer must be passed one, as the next test shows.
            IDeferredAction deferred = DeferredAction.Create(disposeStack, () => Interlocked.Increment(ref runs));

            deferred.Defer(TimeSpan.FromMilliseconds(50));
            // Abort lands inside the 50 ms delay, and the 250 ms sleep would reveal any run that
            // survived it.
            deferred.Abort();
            Thread.Sleep(250);

            Assert.Equal(0, Volatile.Read(ref runs));
        }

        [Fact]
        public void DeferredAction_DeferWithoutDefaultDelayThrows()
        {
            IDeferredAction deferred = DeferredAction.Create(disposeStack, () => { });

            Assert.Throws<InvalidOperationException>(() => deferred.Defer());
        }

        [Fact]
        public void DeferredDispatcherAction_RunsOnTheDispatcherThread()
        {
            var ran = new ManualResetEventSlim();
            int ranOn = 0;
            IDeferredAction deferred = DeferredDispatcherAction.Create(disposeStack, dispatcher, () =>
            {
                ranOn = Thread.CurrentThread.ManagedThreadId;
                ran.Set();
            }, DispatcherPriority.Background, TimeSpan.FromMilliseconds(50));

            // With no argument, Defer uses the 50 ms default given to Create.
            deferred.Defer();

            Bounded.Wait(ran);
            Assert.Equal(dispatcher.ThreadId, ranOn);
        }
    }
}
