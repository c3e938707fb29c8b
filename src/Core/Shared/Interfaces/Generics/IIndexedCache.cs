namespace Core.Shared.Interfaces.Generics
{
    /// <summary>
    /// Stores byte content and hands out an item to get it back.
    /// </summary>
    public interface IIndexedCache
    {
        IndexedItem Add(byte[] item);
        byte[] Get(IndexedItem indexedItem);
        void Clear();
    }
}
