namespace Core.Shared
{
    /// <summary>
    /// Base of every type that has a shared "empty" instance (see Empty&lt;T&gt;), so callers can
    /// test IsEmpty instead of null.
    /// </summary>
    public class Empty
    {
        public bool IsEmpty { get; internal set; }
    }

    /// <summary>
    /// The shared empty instance of T.
    /// </summary>
    public static class Empty<T> where T : Empty, new()
    {
        public static T Instance { get; } = new T { IsEmpty = true };
    }
}
