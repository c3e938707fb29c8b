/*
 * Describes a repeating timer that runs either a synchronous action or an asynchronous function at
 * a set interval, on its dispatcher at its priority.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;

namespace Core.Shared.Interfaces.Tasks
{
    /// <summary>
    /// Runs an action on a dispatcher at every interval until stopped.
    /// </summary>
    public interface ITimer
    {
        string Id { get; }
        string Name { get; }
        IDispatcher Dispatcher { get; }
        DispatcherPriority Priority { get; }
        TimeSpan Interval { get; }
        bool IsStarted { get; }
        DateTime LastTickAtInUTC { get; }
        void Start(Action action, TimeSpan interval);
        void Start(Func<Task> function, TimeSpan interval);
        void Stop();
        void ChangeInterval(TimeSpan interval);
        /// <summary>
        /// Returns the UTC tick times recorded since the given stamp, which is also in UTC.
        /// </summary>
        ICollection<DateTime> GetTimeStampsInUTCSince(DateTime timeStamp);
    }
}
