/*
 * Stands in for a dispatcher by running every invoke and post synchronously on the calling thread,
 * so there is no queue: priority, context and caller details are ignored, revoke, idle wait,
 * suspend and resume do nothing, and the thread checks always pass.
 */
using System;
using Core.Shared.Interfaces.Dispatchers;

namespace Core.Shared.Utilities.Dispatchers
{
    /// <summary>
    /// All actions are executed on the current thread in a blocking way
    /// </summary>
    public sealed class DummyDispatcher : IDispatcher
    {
        private string Id { get; }
        private string Name { get; }

        public DummyDispatcher(string id = nameof(DummyDispatcher), string name = nameof(DummyDispatcher))
        {
            Id = id;
            Name = name;
        }

        string IDispatcher.Id => Id;
        string IDispatcher.Name => Name;
        /// <summary>
        /// Reports whichever thread asks, in line with AmIOnYourThread always returning true.
        /// </summary>
        int IDispatcher.ThreadId => System.Threading.Thread.CurrentThread.ManagedThreadId;
        bool IDispatcher.IsRunning => true;
        bool IDispatcher.Hidden => true;
        bool IDispatcher.DisallowInvokes => false;

        TResult IDispatcher.Invoke<TResult>(Func<TResult> function, DispatcherPriority priority, string context, string filePath, int lineNumber, string memberName)
        {
            return function();
        }

        void IDispatcher.Invoke(Action action, DispatcherPriority priority, string context, string filePath, int lineNumber, string memberName)
        {
            action();
        }

        /// <summary>
        /// Unlike a real dispatcher, a post blocks until the action finishes, and any exception
        /// goes straight to the caller.
        /// </summary>
        void IDispatcher.Post(Action action, DispatcherPriority priority, string context, string filePath, int lineNumber, string memberName)
        {
            action();
        }

        void IDispatcher.PostWhenNotOnYourThread(Action action, DispatcherPriority priority, string context, string filePath, int lineNumber, string memberName)
        {
            action();
        }

        void IDispatcher.Revoke(string context)
        {
        }

        void IDispatcher.WaitForIdle()
        {
        }

        bool IDispatcher.AmIOnYourThread() => true;

        void IDispatcher.ThrowWhenIAmNotOnYourThread()
        {
        }

        void IDispatcher.ThrowWhenIAmOnYourThread()
        {
        }

        void IDispatcher.Suspend()
        {
        }

        void IDispatcher.Resume()
        {
        }

        /// <summary>
        /// A shared instance; it holds no per-call state, only the default id and name.
        /// </summary>
        static public IDispatcher Instance { get; } = new DummyDispatcher();
    }
}
