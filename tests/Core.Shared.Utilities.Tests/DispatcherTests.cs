/*
 * xUnit tests for the Dispatcher family and the lazy posters built on it. Each test gets a fresh
 * DisposeStack that owns a named Dispatcher, and the class's Dispose tears both down after the
 * test. RunSuspended suspends a dispatcher, queues posts, revokes one context and resumes, so
 * ordering and revocation can be checked on a settled queue. The other tests cover Invoke,
 * PostAsync and RunAsync results, faults and threads, the inline DummyDispatcher, and when
 * SimpleLazyPoster and LazyPoster hand their batches to a dispatcher. Waits go through Bounded, so
 * a hung dispatcher fails a test instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    public class DispatcherTests : IDisposable
    {
        /// <summary>
        /// Owns the dispatcher and any posters made in a test; disposing it ends them in reverse
        /// order.
        /// </summary>
        private readonly DisposeStack disposeStack;
        private readonly IDispatcher dispatcher;

        public DispatcherTests()
        {
            Logging.Ensure();
            disposeStack = new DisposeStack();
            dispatcher = new Dispatcher(disposeStack, "Test", "Test Dispatcher");
        }

        /// <summary>
        /// xUnit builds a new instance for every test and disposes it afterwards, so no dispatcher
        /// thread outlives its test.
        /// </summary>
        public void Dispose() => disposeStack.Dispose();

        /// <summary>
        /// Posts while suspended, checks that nothing runs, revokes the context "revoke", resumes and
        /// returns the order the posts ran in.
        /// </summary>
        private static List<string> RunSuspended(IDispatcher target, params (string Name, DispatcherPriority Priority, string Context)[] posts)
        {
            var ran = new List<string>();
            Bounded.Run(target.Suspend);
            foreach (var (name, priority, context) in posts)
            {
                target.Post(() => ran.Add(name), priority, context);
            }

            // Gives the dispatcher thread time to run anything it wrongly accepted while
            // suspended, so the empty check below means something.
            Thread.Sleep(150);
            Assert.Empty(ran);
            // Revoke comes before Resume so the revoked posts are dropped while still queued;
            // after Resume they could already have run.
            target.Revoke("revoke");
            Bounded.Run(target.Resume);
            // Waiting for idle means every surviving post has run before the list is read on this
            // thread.
            Bounded.Run(target.WaitForIdle);
            return ran;
        }

        [Fact]
        public void Dispatcher_ServesHighToLowestAndFifoWithinAPriority()
        {
            var ran = RunSuspended(dispatcher,
                ("low1", DispatcherPriority.Low, ""), ("lowest", DispatcherPriority.Lowest, ""), ("medium", DispatcherPriority.Medium, ""),
                ("low2", DispatcherPriority.Low, ""), ("high", DispatcherPriority.High, ""));

            // Posts go in as low1, lowest, medium, low2, high. They come out highest priority
            // first, and low1 still precedes low2 because both share Low.
            Assert.Equal(new[] { "high", "medium", "low1", "low2", "lowest" }, ran);
        }

        [Fact]
        public void ReversedDispatcher_ServesLifoWithinAPriority()
        {
            var ran = RunSuspended(new ReversedDispatcher(disposeStack, "Reversed", "Reversed Dispatcher"),
                ("first", DispatcherPriority.Medium, ""), ("second", DispatcherPriority.Medium, ""),
                ("high", DispatcherPriority.High, ""), ("third", DispatcherPriority.Medium, ""));

            // Within Medium the order is reversed (third, second, first), while High still runs
            // ahead of them even though it was posted third.
            Assert.Equal(new[] { "high", "third", "second", "first" }, ran);
        }

        [Fact]
        public void Revoke_DropsQueuedPostsWithThatContextOnly()
        {
            var ran = RunSuspended(dispatcher,
                ("revoked1", DispatcherPriority.Medium, "revoke"), ("kept", DispatcherPriority.Medium, "keep"), ("revoked2", DispatcherPriority.Low, "revoke"));

            // revoked1 and revoked2 sit in different priority queues and both are dropped, so
            // Revoke matches on context across all priorities.
            Assert.Equal(new[] { "kept" }, ran);
        }

        [Fact]
        public void Revoke_ReleasesAnInvokeWaitingOnARevokedItem()
        {
            var ran = false;
            Bounded.Run(dispatcher.Suspend);
            // Invoke blocks its caller until the item runs, and the dispatcher is suspended, so it
            // is started on a pool thread.
            var invoke = Task.Run(() => dispatcher.Invoke(() => ran = true, DispatcherPriority.Medium, "revoke"));
            // Lets the Invoke queue its item before Revoke runs.
            Thread.Sleep(150);

            dispatcher.Revoke("revoke");
            // A bounded wait, so an Invoke that stays blocked shows up as released being false
            // rather than as a hung test.
            var released = invoke.Wait(Bounded.Timeout);
            // Resuming afterwards would let the item run if Revoke had kept it, and the ran check
            // would then fail.
            Bounded.Run(dispatcher.Resume);
            Bounded.Run(dispatcher.WaitForIdle);

            Assert.True(released, "The invoke of a revoked item did not return");
            Assert.False(ran);
        }

        [Fact]
        public void Post_ReachesAQueueForEveryPriorityName()
        {
            var ran = new List<string>();
            // Every enum name is posted once. The sort before comparing ignores the order, which
            // depends on priority.
            foreach (var name in Enum.GetNames(typeof(DispatcherPriority)))
            {
                dispatcher.Post(() => ran.Add(name), (DispatcherPriority)Enum.Parse(typeof(DispatcherPriority), name));
            }

            Bounded.Run(dispatcher.WaitForIdle);
            Assert.Equal(Enum.GetNames(typeof(DispatcherPriority)).OrderBy(x => x), ran.OrderBy(x => x));
        }

        [Fact]
        public void Invoke_ReturnsTheResultFromTheDispatcherThread()
        {
            int result = 0, invokedOn = 0;

            // The outer Invoke blocks the test thread, while the inner one already runs on the
            // dispatcher thread: 40 + 2 gives 42.
            Bounded.Run(() => result = dispatcher.Invoke(() =>
            {
                invokedOn = Thread.CurrentThread.ManagedThreadId;
                // A nested invoke on the dispatcher's own thread runs inline instead of deadlocking.
                return dispatcher.Invoke(() => 40) + 2;
            }));

            Assert.Equal(42, result);
            Assert.Equal(dispatcher.ThreadId, invokedOn);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, invokedOn);
        }

        [Fact]
        public void Invoke_RethrowsTheFunctionsExceptionOnTheCallerAndKeepsServing()
        {
            // The function's exception type reaches the calling thread.
            Bounded.Run(() => Assert.Throws<InvalidOperationException>(() => dispatcher.Invoke(() => throw new InvalidOperationException("boom"))));

            int result = 0;
            // A second Invoke after the failure shows the dispatcher thread is still serving.
            Bounded.Run(() => result = dispatcher.Invoke(() => 1));
            Assert.Equal(1, result);
        }

        [Fact]
        public void DummyDispatcher_RunsPostsInlineOnTheCallersThread()
        {
            int postedOn = 0;

            // DummyDispatcher runs the action synchronously, so postedOn is set before the next
            // line with no wait.
            DummyDispatcher.Instance.Post(() => postedOn = Thread.CurrentThread.ManagedThreadId);

            Assert.Equal(Thread.CurrentThread.ManagedThreadId, postedOn);
            Assert.Equal(5, DummyDispatcher.Instance.Invoke(() => 5));
        }

        [Fact]
        public async Task PostAsync_CompletesWithTheResultOnTheDispatcher()
        {
            int actionRanOn = 0;
            // Three overloads are used: a plain Func<int>, an async function that needs the
            // explicit type argument, and an Action.
            var function = dispatcher.PostAsync(() => 7);
            var asyncFunction = dispatcher.PostAsync<int>(async () =>
            {
                await Task.Yield();
                return 8;
            });
            var action = dispatcher.PostAsync(() => { actionRanOn = Thread.CurrentThread.ManagedThreadId; });

            await Bounded.Await(Task.WhenAll(function, asyncFunction, action));
            Assert.Equal(7, function.Result);
            Assert.Equal(8, asyncFunction.Result);
            Assert.Equal(dispatcher.ThreadId, actionRanOn);
        }

        [Fact]
        public async Task PostAsync_FaultsWithTheOriginalExceptionAndCancelsOnCancellation()
        {
            var asyncWithResult = dispatcher.PostAsync<int>(async () =>
            {
                await Task.Yield();
                throw new InvalidOperationException("boom");
            });
            var asyncWithoutResult = dispatcher.PostAsync(async () =>
            {
                await Task.Yield();
                throw new InvalidOperationException("boom");
            });
            // The cast selects the Func<int> overload, since a lambda that only throws could also
            // bind as an Action.
            var function = dispatcher.PostAsync((Func<int>)(() => throw new ArgumentException("bad")));
            // An OperationCanceledException from the function leaves the task canceled rather than
            // faulted.
            var cancelled = dispatcher.PostAsync((Func<int>)(() => throw new OperationCanceledException()));

            // Waits until all four tasks have completed before each one's outcome is inspected.
            await Bounded.Await(Task.WhenAll(asyncWithResult, asyncWithoutResult, function, cancelled));
            await Assert.ThrowsAsync<InvalidOperationException>(() => asyncWithResult);
            await Assert.ThrowsAsync<InvalidOperationException>(() => asyncWithoutResult);
            await Assert.ThrowsAsync<ArgumentException>(() => function);
            Assert.True(cancelled.IsCanceled);
        }

        [Fact]
        public async Task RunAsync_PassesTheResultToTheContinuationOnTheDispatcher()
        {
            var continued = new ManualResetEventSlim();
            int value = 0, continuedOn = 0;

            // RunAsync runs 3 * 7 and hands 21 to the continuation.
            await Bounded.Await(dispatcher.RunAsync(() => 3 * 7, result =>
            {
                value = result;
                continuedOn = Thread.CurrentThread.ManagedThreadId;
                continued.Set();
            }));

            // The event holds the assertions until the continuation has stored its values.
            Bounded.Wait(continued);
            Assert.Equal(21, value);
            Assert.Equal(dispatcher.ThreadId, continuedOn);
        }

        [Fact]
        public async Task RunAsync_EndsAfterTheContinuationAndCarriesTheFunctionsException()
        {
            int value = 0;
            await Bounded.Await(dispatcher.RunAsync(() => 6 * 7, result =>
            {
                // The delay means value would still be 0 at the check below if the task ended
                // before the continuation finished.
                Thread.Sleep(100);
                value = result;
            }));
            Assert.Equal(42, value);

            // The continuation is never called with a result here; only the function's exception
            // is expected on the task.
            var failed = dispatcher.RunAsync<int>(() => throw new InvalidOperationException("boom"), _ => { });
            await Bounded.Await(failed);
            // Flatten unwraps nested AggregateExceptions so the original exception type can be
            // compared.
            Assert.IsType<InvalidOperationException>(failed.Exception?.Flatten().InnerException);
        }

        [Fact]
        public void SimpleLazyPoster_PostsABatchAtTheThresholdAndTheRestOnFlush()
        {
            var ran = new List<int>();
            // Threshold 3 on DummyDispatcher: a batch runs inline as soon as it is posted, so
            // results can be read without waiting.
            var poster = new SimpleLazyPoster(disposeStack, DummyDispatcher.Instance, DispatcherPriority.Normal, 3, string.Empty);

            Assert.False(poster.Add(() => ran.Add(1)));
            Assert.False(poster.Add(() => ran.Add(2)));
            Assert.Empty(ran);
            // The third Add reaches the threshold, returns true and runs all three in order.
            Assert.True(poster.Add(() => ran.Add(3)));
            Assert.Equal(new[] { 1, 2, 3 }, ran);

            Assert.False(poster.Add(() => ran.Add(4)));
            // Flush posts the one leftover action below the threshold.
            poster.Flush();
            Assert.Equal(new[] { 1, 2, 3, 4 }, ran);
        }

        [Fact]
        public void LazyPoster_PostsTheRemainderAfterItsTimeout()
        {
            var ran = new List<int>();
            var allRan = new ManualResetEventSlim();
            // A threshold of 100 is never reached by three adds, so only the 50 ms timeout can
            // post them.
            var poster = new LazyPoster(disposeStack, dispatcher, DispatcherPriority.Normal, 100, TimeSpan.FromMilliseconds(50), string.Empty);

            foreach (var value in new[] { 1, 2, 3 })
            {
                poster.Add(() =>
                {
                    ran.Add(value);
                    // Actions run on the dispatcher thread, so the event signals the test once the
                    // third one has run.
                    if (ran.Count == 3) allRan.Set();
                });
            }

            Bounded.Wait(allRan);
            Assert.Equal(new[] { 1, 2, 3 }, ran);
        }

        [Fact]
        public void LazyPoster_PostsTheRemainderOnDispose()
        {
            var ran = new List<int>();
            // A separate stack disposes only the poster and leaves the dispatcher running to
            // execute what it posts.
            var posterStack = new DisposeStack();
            // The 30 second timeout cannot fire during the test, so only disposal can post the two
            // actions.
            var poster = new LazyPoster(posterStack, dispatcher, DispatcherPriority.Normal, 100, TimeSpan.FromSeconds(30), string.Empty);

            poster.Add(() => ran.Add(1));
            poster.Add(() => ran.Add(2));
            posterStack.Dispose();
            // The remainder runs on the dispatcher thread, so the list is read only after it goes
            // idle.
            Bounded.Run(dispatcher.WaitForIdle);

            Assert.Equal(new[] { 1, 2 }, ran);
        }
    }
}
