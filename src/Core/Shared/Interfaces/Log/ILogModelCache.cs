using Core.Shared.Interfaces.Generics;

namespace Core.Shared.Interfaces.Log
{
    /// <summary>
    /// The shared lookup lists that log entries keep indexes into.
    /// </summary>
    public interface ILogModelCache
    {
        IIndexedCache<string> FileNames { get; }
        IIndexedCache<string> Originators { get; }
        IIndexedCache<string> ClassNames { get; }
        IIndexedCache<string> Categories { get; }
        IIndexedCache Messages { get; }
        void Clear();
    }
}
