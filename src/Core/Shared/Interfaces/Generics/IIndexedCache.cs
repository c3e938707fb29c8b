namespace Core.Shared.Interfaces.Generics
{
    /// <summary>
    /// A cache of byte content, which its owner clears.
    /// </summary>
    public interface IIndexedCache
    {
        void Clear();
    }

    /// <summary>
    /// Stores each distinct value once and hands out a small index for it.
    /// </summary>
    public interface IIndexedCache<T>
    {
        int Count { get; }
        int Add(T item);
        T Get(int index);
        void Clear();
    }
}
