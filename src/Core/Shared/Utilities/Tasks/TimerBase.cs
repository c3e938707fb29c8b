/*
 * Common lifecycle for timers behind the ITimer interface. Derived classes supply Start, Stop,
 * ChangeInterval and GetInterval, while this class checks state, tracks IsStarted and keeps a
 * rolling list of tick timestamps. Callers go through ITimer: both Start overloads funnel into
 * InternalStart, and Stop clears IsStarted before asking the derived class to stop. Derived tick
 * code calls AddTimeStamp, and readers get filtered copies.
 */
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Tasks;
using Core.Shared.Utilities.Dispose;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Tasks
{
    public abstract class TimerBase : DisposableObjectBase, Core.Shared.Interfaces.Tasks.ITimer
    {
        protected TimerBase()
        {
        }

        protected TimerBase(IDisposeStack disposeStack, IDispatcher dispatcher, string id, string name, DispatcherPriority priority)
            : base(disposeStack)
        {
            // Ticks are delivered through Dispatcher.Invoke, as SleepTimer does, so a dispatcher
            // that refuses invokes is rejected here.
            if (dispatcher.DisallowInvokes)
            {
                throw new ArgumentException($"Dispatcher with name {dispatcher.Name} can't be used, it does not allow Invokes!");
            }

            Dispatcher = dispatcher;
            Priority = priority;
            Id = id;
            Name = name;
            // When the dispose stack unwinds, IsStarted is cleared, so any tick still queued sees
            // the timer as stopped.
            DisposeStack.Push(new DisposableAction(() => IsStarted = false));
        }

        protected abstract TimeSpan GetInterval();
        protected abstract void Start(Func<Task> function, TimeSpan interval);
        protected abstract void Stop();
        protected abstract void ChangeInterval(TimeSpan interval);

        private string Id { get; }

        private List<DateTime> TimeStamps { get; } = new List<DateTime>();

        /// <summary>
        /// DateTime.MinValue until the first AddTimeStamp.
        /// </summary>
        private DateTime LastTickInUTCAt { get; set; }

        protected bool IsStarted { get; private set; }

        protected IDispatcher Dispatcher { get; }

        protected DispatcherPriority Priority { get; }

        protected string Name { get; }

        public ITimer TimerItf => this;

        protected void AddTimeStamp()
        {
            lock (TimeStamps)
            {
                // Old entries are pruned only here, when a tick is added, so after a long pause
                // the list can still hold entries older than the history window.
                RemoveOldTimeStamps();

                LastTickInUTCAt = DateTime.UtcNow;
                TimeStamps.Add(LastTickInUTCAt);
            }
        }

        protected ICollection<DateTime> GetTimeStampsInUTCSince(DateTime timeStamp)
        {
            lock (TimeStamps)
            {
                // Returns a new list, so callers can enumerate it while ticks keep adding.
                return TimeStamps.Where(x => x >= timeStamp).ToList();
            }
        }

        private void InternalStart(Func<Task> function, TimeSpan interval)
        {
            // A disposed timer is silently ignored and an already started one throws. An interval
            // below Core.Shared.Interfaces.Constants.MinimumTimerInterval throws
            // ArgumentOutOfRangeException before the derived Start runs.
            if (IsDisposed)
            {
                return;
            }

            if (IsStarted)
            {
                throw new InvalidOperationException(@"Already started");
            }

            if (interval < Core.Shared.Interfaces.Constants.MinimumTimerInterval)
            {
                throw new ArgumentOutOfRangeException(nameof(interval));
            }

            Start(function, interval);
            // Set after Start, so a derived Start that throws leaves the timer marked stopped.
            IsStarted = true;
        }

        private void RemoveOldTimeStamps()
        {
            DateTime now = DateTime.UtcNow;

            foreach (DateTime item in TimeStamps.Where(x => now - x > Constants.TimeStampHistory).ToList())
            {
                TimeStamps.Remove(item);
            }
        }

        #region ITimer

        string Core.Shared.Interfaces.Tasks.ITimer.Id => Id;

        string Core.Shared.Interfaces.Tasks.ITimer.Name => Name;

        IDispatcher Core.Shared.Interfaces.Tasks.ITimer.Dispatcher => Dispatcher;

        DispatcherPriority Core.Shared.Interfaces.Tasks.ITimer.Priority => Priority;

        TimeSpan Core.Shared.Interfaces.Tasks.ITimer.Interval => GetInterval();

        bool Core.Shared.Interfaces.Tasks.ITimer.IsStarted => IsStarted;

        DateTime Core.Shared.Interfaces.Tasks.ITimer.LastTickAtInUTC => LastTickInUTCAt;

        void Core.Shared.Interfaces.Tasks.ITimer.Start(Action action, TimeSpan interval)
        {
            InternalStart(() =>
                          {
                              action();
                              // Wraps the synchronous action in an already completed Task so both
                              // overloads share one path.
                              return Task.CompletedTask;
                          }, interval);
        }

        void Core.Shared.Interfaces.Tasks.ITimer.Start(Func<Task> function, TimeSpan interval) => InternalStart(function, interval);

        void Core.Shared.Interfaces.Tasks.ITimer.Stop()
        {
            if (IsDisposed || !IsStarted)
            {
                return;
            }

            // Cleared before the derived Stop so ticks racing with the stop already see the timer
            // as stopped.
            IsStarted = false;
            Stop();
        }

        void Core.Shared.Interfaces.Tasks.ITimer.ChangeInterval(TimeSpan interval) => ChangeInterval(interval);

        ICollection<DateTime> Core.Shared.Interfaces.Tasks.ITimer.GetTimeStampsInUTCSince(DateTime timeStamp) => GetTimeStampsInUTCSince(timeStamp);

        #endregion
    }
}
