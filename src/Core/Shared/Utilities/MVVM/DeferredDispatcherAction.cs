/*
 * Specializes DeferredAction so that, when the delay elapses, the work is posted to a dispatcher
 * at a given priority (Background by default) instead of running on the timer thread. The
 * constructor is private, so the two factories, one for a synchronous action and one for a
 * task-returning function, are the only way to create one.
 */
using System;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.MVVM
{
    public sealed class DeferredDispatcherAction : DeferredAction
    {
        private DeferredDispatcherAction(IDisposeStack disposeStack, Action action, TimeSpan? defaultDeferDelay) : base(disposeStack, action, defaultDeferDelay)
        {
        }

        public static DeferredDispatcherAction Create(IDisposeStack disposeStack, IDispatcher dispatcher, Action action, DispatcherPriority deferPriority = DispatcherPriority.Background, TimeSpan? defaultDeferDelay = null)
        {
            // The timer callback only posts; the action itself runs later, when the dispatcher
            // processes the queued item.
            return new DeferredDispatcherAction(disposeStack,
                () => dispatcher.Post(action, deferPriority),
                defaultDeferDelay);
        }

        public static DeferredDispatcherAction Create(IDisposeStack disposeStack, IDispatcher dispatcher, Func<System.Threading.Tasks.Task> function, DispatcherPriority deferPriority = DispatcherPriority.Background, TimeSpan? defaultDeferDelay = null)
        {
            // The task-returning function is handed to PostAsync in the same way, so the
            // dispatcher runs it, not the timer thread.
            return new DeferredDispatcherAction(disposeStack,
                () => dispatcher.PostAsync(function, deferPriority),
                defaultDeferDelay);
        }
    }
}
