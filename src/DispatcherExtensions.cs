/*
 * Bridges IDispatcher.Post, which takes a callback and returns nothing, to Tasks that callers can
 * await. Each PostAsync overload creates a TaskCompletionSource, posts a wrapper that runs the
 * work on the dispatcher and copies its outcome (result, cancellation or exception) into the
 * source, and returns the source's Task. RunAsync runs a function on the thread pool, then posts
 * its continuation through PostAsync. Caller file, line and member are passed to Post together
 * with the context string.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;

public static class DispatcherExtensions
{
    /// <summary>
    /// <seealso cref="IDispatcher"/> only implementing Begin (since using Dispatch too easily leads to slow/stalling responsiveness).
    /// </summary>
    public static Task RunAsync<TResult>(this IDispatcher dispatcher, 
        Func<TResult> asyncFunction,
        Action<TResult> continueWith,
        DispatcherPriority priority = DispatcherPriority.AfterRenderingTextFormatting,
        string context = "") =>
    Task.Run(asyncFunction).
        ContinueWith(task1 => dispatcher.PostAsync(() =>
        continueWith.Invoke(task1.Result), priority, context)).Unwrap();

    /// <param name="context">For debugging (logging) purpose, to show context about function or action.</param>
    public static Task<TResult> PostAsync<TResult>(this IDispatcher            dispatcher, 
                                                   Func<TResult>               function,
                                                   DispatcherPriority          priority = DispatcherPriority.AfterRenderingTextFormatting,
                                                   string                      context = "",
                                                   [CallerFilePath] string     filePath = null,
                                                   [CallerLineNumber] int      lineNumber = 0,
                                                   [CallerMemberName] string   memberName = null)
    {
        // The source is completed only inside the posted callback, so the returned task stays
        // pending until the dispatcher runs that callback.
        var taskCompletionSource = new TaskCompletionSource<TResult>();
        dispatcher.Post(() =>
            {
                try
                {
                    // The function runs on the dispatcher, and a throw is stored in the task
                    // rather than escaping into the dispatcher's loop.
                    taskCompletionSource.SetResult(function());
                }
                catch (OperationCanceledException)
                {
                    // OperationCanceledException marks the task Canceled rather than Faulted, so
                    // awaiting it throws a TaskCanceledException.
                    taskCompletionSource.SetCanceled();
                }
                catch (Exception ex)
                {
                    taskCompletionSource.SetException(ex);
                }
            },
            priority, context, filePath, lineNumber, memberName);
        return taskCompletionSource.Task;
    }

    public static Task<TResult> PostAsync<TResult>(this IDispatcher            dispatcher,
                                                   Func<Task<TResult>>         function,
                                                   DispatcherPriority          priority = DispatcherPriority.AfterRenderingTextFormatting,
                                                   string                      context = "",
                                                   [CallerFilePath] string     filePath = null,
                                                   [CallerLineNumber] int      lineNumber = 0,
                                                   [CallerMemberName] string   memberName = null)
    {
        var taskCompletionSource = new TaskCompletionSource<TResult>();
        dispatcher.Post(() =>
            {
                // Only the call to function() happens inside the posted callback, and the
                // continuation gets no scheduler argument, so the outcome is copied on whatever
                // scheduler ContinueWith defaults to.
                function()
                .ContinueWith(tsk =>
                {
                    // A completed task is copied as its result, a canceled one as cancellation,
                    // and a faulted one as its exceptions.
                    if (tsk.Status == TaskStatus.RanToCompletion)
                        taskCompletionSource.SetResult(tsk.Result);
                    else if (tsk.IsCanceled)
                        taskCompletionSource.SetCanceled();
                    else if (tsk.IsFaulted)
                        taskCompletionSource.SetException(tsk.Exception.InnerExceptions);
                    else
                        taskCompletionSource.SetResult(default);
                });
            }, 
            priority, context, filePath, lineNumber, memberName);
        return taskCompletionSource.Task;
    }

    public static Task PostAsync(this IDispatcher      dispatcher,
                                 Func<Task>            function,
                                 DispatcherPriority    priority = DispatcherPriority.AfterRenderingTextFormatting,
                                 string                context = "",
                                 [CallerFilePath] string     filePath = null,
                                 [CallerLineNumber] int      lineNumber = 0,
                                 [CallerMemberName] string   memberName = null)
    {
        // The method returns this source's Task typed as plain Task, so callers never see the true
        // or false value.
        var taskCompletionSource = new TaskCompletionSource<bool>();
        dispatcher.Post(() =>
            {
                function()
                .ContinueWith(tsk =>
                {
                    if (tsk.Status == TaskStatus.RanToCompletion)
                        taskCompletionSource.SetResult(true);
                    else if (tsk.IsCanceled)
                        taskCompletionSource.SetCanceled();
                    else if (tsk.IsFaulted)
                        taskCompletionSource.SetException(tsk.Exception.InnerExceptions);
                    else
                        taskCompletionSource.SetResult(false);
                });
            }, 
            priority, context, filePath, lineNumber, memberName);
        return taskCompletionSource.Task;
    }

    public static Task PostAsync(this IDispatcher      dispatcher,
                                 Action                action,
                                 DispatcherPriority    priority = DispatcherPriority.AfterRenderingTextFormatting,
                                 string                context = "",
                                 [CallerFilePath] string     filePath = null,
                                 [CallerLineNumber] int      lineNumber = 0,
                                 [CallerMemberName] string   memberName = null)           
    {
        // The action is wrapped as a Func<bool> that returns true, so it reuses the synchronous
        // overload's handling of cancellation and exceptions.
        return PostAsync(dispatcher, () =>
            {
                action();
                return true;
            }, 
            priority, context, filePath, lineNumber, memberName);
    }    
}
