using System;
using System.Threading.Tasks;

public static class TaskExtensions
{
    /// <summary>
    /// Doesn't actually wait but used to avoid sending the compiler warning that awaiting is needed.
    /// </summary>
    public static Task NoWait(this Task task) => task;

    /// <summary>
    /// No action when exception.
    /// </summary>
    public static void IgnoreException<T>(this T instance, Action<T> action)
    {
        try
        {
            // Every exception from the action is swallowed, including ones callers might want to
            // see.
            action(instance);            
        }
        catch
        {
            return;
        }
    }

    /// <summary>
    /// There is no wrapper messing up the exception, unlike <see cref="Task.Wait()"/>.
    /// </summary>
    public static void GetSafeResult(this Task task) => task.GetAwaiter().GetResult();
    /// <summary>
    /// There is no wrapper messing up the exception, unlike <see cref="Task.Result"/>.
    /// </summary>
    public static TResult GetSafeResult<TResult>(this Task<TResult> task) => task.GetAwaiter().GetResult();
}
