/*
 * Runs an action once after a delay, and each new Defer restarts the countdown, so a burst of
 * calls collapses into one run after the last of them. A one-shot timer, owned by the dispose
 * stack, clears Deferring and then runs the action on a thread-pool thread. Abort stops a pending
 * run, and IgnoreDefers makes further Defer calls do nothing. Callers reach these members only
 * through the IDeferredAction interface.
 */
using System;
using System.Threading;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.MVVM
{
    public class DeferredAction : DisposableObjectBase, IDeferredAction
    {
        private Timer Timer { get; }
        private TimeSpan? DefaultDeferDelay { get; }

        private bool Deferring { get; set; }
        private bool IgnoreDefers { get; set; }

        protected DeferredAction(IDisposeStack disposeStack, Action action, TimeSpan? defaultDelay) : base(disposeStack)
        {
            DefaultDeferDelay = defaultDelay;
            // The timer is created without a due time, so it stays idle until Defer calls Change.
            Timer = DisposeStack.Push(new Timer(_ =>
            {
                // Deferring is cleared before the action runs, so a Defer issued from inside the
                // action leaves it true for the next scheduled run.
                Deferring = false;
                action();
            }));
        }

        public static DeferredAction Create(IDisposeStack disposeStack, Action action, TimeSpan? defaultDeferDelay = null) =>
            new DeferredAction(disposeStack, action, defaultDeferDelay);

        private void Defer()
        {
            if (!DefaultDeferDelay.HasValue)
            {
                // The parameterless Defer can only be used when Create was given a delay;
                // otherwise it throws.
                throw new InvalidOperationException("Provide a default delay in the Create() method");
            }

            Defer(DefaultDeferDelay.Value);
        }

        private void Defer(TimeSpan delay)
        {
            if (IgnoreDefers || IsDisposed)
            {
                return;
            }

            Deferring = true;
            // An infinite period makes this a single shot, and calling it again replaces the
            // pending due time: Defer(300 ms) at t=0 and again at t=200 ms gives one run at t=500
            // ms.
            Timer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// This cancels any pending run and clears Deferring.
        /// </summary>
        private void Abort()
        {
            // After disposal this returns early and leaves Deferring as it was.
            if (IsDisposed)
            {
                return;
            }
            // A due time and period of -1 disable the timer, so the pending callback does not
            // fire.
            Timer.Change(-1, -1);
            Deferring = false;
        }

        TimeSpan? IDeferredAction.DefaultDeferDelay => DefaultDeferDelay;
        bool IDeferredAction.Deferring => Deferring;
        bool IDeferredAction.IgnoreDefers { get => IgnoreDefers; set => IgnoreDefers = value; }

        void IDeferredAction.Defer() => Defer();
        void IDeferredAction.Defer(TimeSpan delay) => Defer(delay);
        void IDeferredAction.Abort() => Abort();
    }
}
