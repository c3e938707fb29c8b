/*
 * xUnit tests for disposal stacks, the Notification publish/subscribe type and property-change
 * associations on view models. DisposeStack disposes its items in reverse push order, can dispose
 * one item early, and also ends subscriptions and dispatchers created in a test. Notification
 * tests cover subscribing and unsubscribing, stopping a raise early, handler exceptions that are
 * logged as warnings, raising through a dispatcher thread, and the inert Empty instance.
 * SampleViewModel stores its two properties through NotifyPropertyChangedBase, so the association
 * tests can follow which changes reach a handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.MVVM;
using Core.Shared.Utilities.Notifications;
using Xunit;

namespace Core.Shared.Utilities.Tests
{
    public class DisposeAndNotificationTests : IDisposable
    {
        private readonly DisposeStack disposeStack;

        public DisposeAndNotificationTests()
        {
            Logging.Ensure();
            disposeStack = new DisposeStack();
        }

        public void Dispose() => disposeStack.Dispose();

        private sealed class CountingDisposable : IDisposable
        {
            /// <summary>
            /// Counts every call, so a double disposal would show up as 2.
            /// </summary>
            public int Disposals { get; private set; }
            public void Dispose() => Disposals++;
        }

        private sealed class SampleViewModel : NotifyPropertyChangedBase
        {
            /// <summary>
            /// Storage and change events come from the base class's GetProperty and SetProperty.
            /// </summary>
            public string Name { get => GetProperty<string>(); set => SetProperty(value); }
            public int Count { get => GetProperty<int>(); set => SetProperty(value); }
            /// <summary>
            /// Exposes the base class's all-properties event to the tests.
            /// </summary>
            public void RaiseAll() => RaiseAllPropertiesChangedEvent();
        }

        [Fact]
        public void DisposeStack_DisposesInReversePushOrder()
        {
            var order = new List<string>();
            var stack = new DisposeStack();
            // Push and DisposeItem are called through IDisposeStack.
            IDisposeStack stackItf = stack;

            stackItf.Push(new DisposableAction(() => order.Add("first")));
            stackItf.Push(new DisposableAction(() => order.Add("second")));
            // This overload keeps an instance and the action run on it at disposal.
            stackItf.Push("third", instance => order.Add(instance));
            stack.Dispose();

            Assert.Equal(new[] { "third", "second", "first" }, order);
        }

        [Fact]
        public void DisposeStack_DisposeItemDisposesAndForgetsThatItemOnly()
        {
            var stack = new DisposeStack();
            IDisposeStack stackItf = stack;
            // Push returns the pushed item, which is then handed back to DisposeItem.
            var removed = stackItf.Push(new CountingDisposable());
            var kept = stackItf.Push(new CountingDisposable());

            stackItf.DisposeItem(removed);
            Assert.Equal((1, 0), (removed.Disposals, kept.Disposals));

            stack.Dispose();
            // removed stays at 1, so DisposeItem also took it off the stack and the stack's own
            // Dispose did not dispose it again.
            Assert.Equal((1, 1), (removed.Disposals, kept.Disposals));
        }

        [Fact]
        public void Notification_RaisesSubscribersUntilTheyUnsubscribeOrRaiseIsStopped()
        {
            var notification = new Notification<int>("Numbers");
            var first = new List<int>();
            var second = new List<int>();

            var firstId = notification.NotificationItf.Subscribe(first.Add);
            notification.NotificationItf.Subscribe(second.Add);
            notification.RaiseNotificationItf.Raise(1, () => false);
            notification.RaiseNotificationItf.Raise(2, () => true);
            notification.NotificationItf.UnSubscribe(firstId);
            notification.RaiseNotificationItf.Raise(3, () => false);

            // A stopRaise that returns true ends the raise after the first handler.
            Assert.Equal(1, first.Count(x => x == 2) + second.Count(x => x == 2));
            // After UnSubscribe, the first handler misses 3, while the second still gets it.
            Assert.Equal(new[] { 1 }, first.Where(x => x != 2));
            Assert.Equal(new[] { 1, 3 }, second.Where(x => x != 2));
        }

        [Fact]
        public void Notification_AThrowingHandlerIsLoggedAndTheOthersStillRun()
        {
            // A unique name lets the log search match only this test's line.
            var name = "Faulty" + Guid.NewGuid().ToString("N");
            var notification = new Notification<int>(name);
            var received = new List<int>();
            notification.NotificationItf.Subscribe(received.Add);
            notification.NotificationItf.Subscribe(_ => throw new InvalidOperationException("handler failed"));
            notification.NotificationItf.Subscribe(received.Add);

            notification.RaiseNotificationItf.Raise(3, () => false);

            // Both working handlers got 3, including the one subscribed after the thrower.
            Assert.Equal(new[] { 3, 3 }, received);
            // The log line is polled because writing it to the file can lag behind the raise.
            var line = LogFileReader.WaitForLine(l => l.Contains($"handler for {name} resulted in an exception"));
            Assert.Contains(",Warning,", line);
        }

        [Fact]
        public void Notification_RaisedThroughADispatcherRunsOnItsThread()
        {
            var dispatcher = new Dispatcher(disposeStack, "Notify", "Notify Dispatcher").DispatcherItf;
            var notification = new Notification<string>("Posted");
            var raised = new ManualResetEventSlim();
            string argument = null;
            int raisedOn = 0;
            notification.NotificationItf.Subscribe(value =>
            {
                (argument, raisedOn) = (value, Thread.CurrentThread.ManagedThreadId);
                raised.Set();
            });

            // The raise is queued to the dispatcher and runs on its thread, so the test waits on
            // the event.
            dispatcher.Raise(notification.RaiseNotificationItf, "hello");

            Bounded.Wait(raised);
            Assert.Equal("hello", argument);
            Assert.Equal(dispatcher.ThreadId, raisedOn);
        }

        [Fact]
        public void Associate_ReturnsADisposableThatUnsubscribes()
        {
            var notification = new Notification<int>("Associated");
            var received = new List<int>();

            // The returned disposable is the only handle used to end the subscription.
            var subscription = notification.NotificationItf.Associate(received.Add);
            notification.RaiseNotificationItf.Raise(1, () => false);
            subscription.Dispose();
            notification.RaiseNotificationItf.Raise(2, () => false);

            Assert.Equal(new[] { 1 }, received);
            // Disposing the only subscription leaves no subscribers.
            Assert.False(notification.RaiseNotificationItf.HasSubscribers);
        }

        [Fact]
        public void EmptyNotification_IgnoresSubscribeAndRaise()
        {
            var empty = Empty<Notification<int>>.Instance;
            var called = false;

            var id = empty.NotificationItf.Subscribe(_ => called = true);
            empty.RaiseNotificationItf.Raise(1, () => false);

            // The shared empty instance stores nothing: Subscribe returns Guid.Empty and Raise
            // calls no handler.
            Assert.Equal(Guid.Empty, id);
            Assert.False(called);
            Assert.False(empty.RaiseNotificationItf.HasSubscribers);
        }

        [Fact]
        public void AssociatePropertyChanged_ReactsToThatPropertyAndToAllChangedUntilDisposed()
        {
            var viewModel = new SampleViewModel();
            var stack = new DisposeStack();
            var names = new List<string>();

            // The association lives until the stack is disposed.
            viewModel.AssociatePropertyChanged(stack, nameof(SampleViewModel.Name), vm => names.Add(vm.Name));
            viewModel.Name = "a";
            viewModel.Count = 1;
            viewModel.Name = "a";
            viewModel.RaiseAll();
            stack.Dispose();
            viewModel.Name = "b";

            // Trace: Name = "a" adds "a"; Count changes are ignored; setting "a" again is expected
            // to add nothing; RaiseAll adds "a"; after disposal "b" is not seen.
            Assert.Equal(new[] { "a", "a" }, names);
        }

        [Fact]
        public void AssociateAllPropertiesChanged_ReactsToEveryPropertyAndToAllChanged()
        {
            var viewModel = new SampleViewModel();
            var calls = 0;

            viewModel.AssociateAllPropertiesChanged(disposeStack, _ =>
            {
                calls++;
                return Task.CompletedTask;
            });
            viewModel.Name = "a";
            viewModel.Count = 1;
            viewModel.RaiseAll();

            // Name, Count and RaiseAll each call the handler once, giving 3.
            Assert.Equal(3, calls);
        }
    }
}
