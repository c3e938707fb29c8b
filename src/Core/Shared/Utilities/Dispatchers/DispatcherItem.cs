/*
 * Base for a unit of work queued on a dispatcher: it carries priority, context and post flag, runs
 * the concrete work once, records any exception instead of throwing, and signals an optional event
 * so a blocked invoker can continue. Both completion and cancellation release that event.
 */
using System;
using System.Threading;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Utilities.Interfaces.Dispatchers;

namespace Core.Shared.Utilities.Dispatchers
{
    public abstract class DispatcherItem
    {
        private ManualResetEventSlim? InvokedEvent { get; }

        public DispatcherPriority Priority { get; }
        public string? Context { get; }
        public bool IsPost { get; }

        public bool IsCancelled { get; private set; }
        public bool HasError { get; private set; }
        public Exception? Exception { get; private set; }

        protected DispatcherItem(DispatcherPriority priority, string? context, bool isPost, ManualResetEventSlim? invokedEvent)
        {
            Priority = priority;
            Context = context;
            IsPost = isPost;
            InvokedEvent = invokedEvent;
        }

        public bool WaitForInvoked(int timeOutInMs = Timeout.Infinite)
        {
            // Returns false without waiting when the item has no event, as with the posts the
            // dispatcher creates.
            return InvokedEvent?.Wait(timeOutInMs)??false;
        }

        protected abstract void InvokeConcrete();

        private void PreInvoke()
        {
        }

        private void PostInvoke()
        {
            InvokedEvent?.Set();
        }

        public void Cancel()
        {
            // Cancelling after the work has run has no effect; a cancelled item never runs, so its
            // waiting invoker is released here.
            if (IsCancelled || InvokedEvent is {IsSet: true}) return; // item already invoked
            IsCancelled = true;
            InvokedEvent?.Set();
        }

        public void Invoke()
        {
            // Cancel has already released an invoker waiting on a cancelled item.
            if (IsCancelled) return;

            try
            {
                PreInvoke();
                InvokeConcrete();
            }
            catch (Exception exception)
            {
                // The exception is kept for the dispatcher to report, so a failing item never
                // throws out of Invoke.
                HasError = true;
                Exception = exception;
            }
            finally
            {
                // Runs in finally so a waiting invoker is released on failure as well as on
                // success.
                PostInvoke();
            }
        }
    }
}
