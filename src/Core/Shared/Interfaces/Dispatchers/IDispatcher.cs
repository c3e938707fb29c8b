/*
 * Declares a single-thread work queue. Callers hand it actions or functions with a priority, which
 * defaults to Normal, an alias of Medium. They can also wait until it is idle, suspend or resume
 * it, and check which thread they are on.
 */
using System;
using System.Runtime.CompilerServices;

namespace Core.Shared.Interfaces.Dispatchers
{
    /// <summary>
    /// Runs actions on one thread: Invoke waits for the result, Post returns at once.
    /// </summary>
    public interface IDispatcher
    {
        string Id { get; }
        string Name { get; }
        int ThreadId { get; }
        bool IsRunning { get; }
        bool Hidden { get; }
        bool DisallowInvokes { get; }

        /// <summary>
        /// Leave filePath, lineNumber and memberName unset, so the compiler fills them with the
        /// calling site; context is a free label that Revoke also takes.
        /// </summary>
        TResult Invoke<TResult>(Func<TResult> function, DispatcherPriority priority = DispatcherPriority.Normal, string context = "",
            [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "");

        void Invoke(Action action, DispatcherPriority priority = DispatcherPriority.Normal, string context = "",
            [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "");

        void Post(Action action, DispatcherPriority priority = DispatcherPriority.Normal, string context = "",
            [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "");

        void PostWhenNotOnYourThread(Action action, DispatcherPriority priority = DispatcherPriority.Normal, string context = "",
            [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "");

        void Revoke(string context);
        void WaitForIdle();
        bool AmIOnYourThread();
        void ThrowWhenIAmNotOnYourThread();
        void ThrowWhenIAmOnYourThread();
        void Suspend();
        void Resume();
    }
}
