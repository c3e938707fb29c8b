using Core.Shared.Interfaces.Generics;
using System;
using System.IO;

namespace Core.Shared.Utilities.MediaService
{
    /// <summary>
    /// Describes one entry of a compressed archive, keeping the library's own entry object in
    /// Original.
    /// </summary>
    public sealed class ArchiveEntry<T> : Empty
    {
        /// <summary>
        /// Gets or sets the entry from the archive object that this object was based on.
        /// </summary>
        public T Original { get; set; }

        /// <summary>
        /// Gets or sets the attributes of the entry in the archive.
        /// </summary>
        public FileAttributes FileAttributes { get; set; }

        /// <summary>
        /// Gets or sets the name of the directories of the entry in the archive.
        /// </summary>
        public string DirectoryName { get; set; }

        /// <summary>
        /// Gets or sets the name of the entry in the archive.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the size in bytes of the entry.
        /// </summary>
        public ulong Size { get; set; }

        /// <summary>
        /// Gets or sets the last write time of the entry.
        /// </summary>
        public DateTime LastWriteTime { get; set; }

        /// <summary>
        /// Gets or sets the method to extract the entry to a specified path. 
        /// </summary>
        public Func<string, Result> ExtractTo { get; set; }

        /// <summary>
        /// Anything without the Directory attribute counts as a file, including entries whose
        /// attributes were never set.
        /// </summary>
        public bool IsFile => !FileAttributes.HasFlag(FileAttributes.Directory);

        /// <summary>
        /// Returns only the entry name without its directory, so entries in different folders can
        /// print alike.
        /// </summary>
        public override string ToString()
        {
            return FileName;
        }
    }
}
