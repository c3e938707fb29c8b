/*
 * Holds five indexed caches: four string caches created here for file names, originators, class
 * names and categories, and a message cache supplied by the caller. It exposes them only through
 * explicit ILogModelCache members, so code holding the concrete type cannot reach them. Clearing
 * through the interface empties all five together.
 */
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Log;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Generics;

namespace Core.Shared.Utilities.Log
{
    public sealed class LogModelCache : DisposableObjectBase, ILogModelCache
    {
        /// <summary>
        /// Unlike the four string caches below, this one is not created here but taken from the
        /// constructor.
        /// </summary>
        private IIndexedCache Messages { get; }

        /// <summary>
        /// Each string cache is named after its own property through nameof.
        /// </summary>
        private IIndexedCache<string> FileNames { get; } = new IndexedCache<string>(nameof(FileNames));
        private IIndexedCache<string> Originators { get; } = new IndexedCache<string>(nameof(Originators));
        private IIndexedCache<string> ClassNames { get; } = new IndexedCache<string>(nameof(ClassNames));
        private IIndexedCache<string> Categories { get; } = new IndexedCache<string>(nameof(Categories));

        public LogModelCache
        (
            IDisposeStack disposeStack,
            IIndexedCache messages
        )
            : base(disposeStack)
        {
            Messages = messages;
        }
        
        /// <summary>
        /// Empties every cache at once, so any index returned earlier by one of them (for example a
        /// FileNameIndex) is no longer backed by that cache.
        /// </summary>
        private void Clear()
        {
            FileNames.Clear();
            Originators.Clear();
            ClassNames.Clear();
            Categories.Clear();
            Messages.Clear();
        }

        IIndexedCache<string> ILogModelCache.FileNames => FileNames;
        IIndexedCache<string> ILogModelCache.Originators => Originators;
        IIndexedCache<string> ILogModelCache.ClassNames => ClassNames;
        IIndexedCache<string> ILogModelCache.Categories => Categories;
        IIndexedCache ILogModelCache.Messages => Messages;

        void ILogModelCache.Clear()
        {
            Clear();
        }
    }
}
