namespace Core.Shared.Interfaces.Generics
{
    /// <summary>
    /// The handle an IIndexedCache returns for stored content.
    /// </summary>
    public sealed class IndexedItem
    {
        public static IndexedItem Empty { get; } = new();
    }
}
