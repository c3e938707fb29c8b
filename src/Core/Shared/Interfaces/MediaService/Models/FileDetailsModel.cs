using System;
using System.IO;

namespace Core.Shared.Interfaces.MediaService.Models
{
    /// <summary>
    /// A file as a file repository lists it. Name is the full name within the repository:
    /// "C:\logs\a.log", "a.zip\logs/a.log" in an archive, "Favorites:\Logs" for a favourite.
    /// </summary>
    public class FileDetailsModel : Empty
    {
        private static readonly char[] Separators = ['\\', '/'];

        private string _name;
        private ulong? _size;
        private DateTime? _modified;
        private FileSystemInfo _fileSystemInfo;
        private bool _fileSystemInfoRead;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                _fileSystemInfo = null;
                _fileSystemInfoRead = false;
            }
        }

        /// <summary>
        /// The size in bytes. Unless set, it is read from the file on disk when first asked for,
        /// and it is 0 for a directory or for a file that can't be read.
        /// </summary>
        public ulong Size
        {
            get => _size ?? (IsDirectory || !(GetFileSystemInfo() is FileInfo fileInfo) ? 0 : (ulong)fileInfo.Length);
            set => _size = value;
        }

        /// <summary>
        /// The time of the last write. Unless set, it is read from disk when first asked for, and
        /// it is DateTime.MinValue when nothing can be read.
        /// </summary>
        public DateTime Modified
        {
            get => _modified ?? GetFileSystemInfo()?.LastWriteTime ?? DateTime.MinValue;
            set => _modified = value;
        }

        public virtual bool IsDirectory => false;

        /// <summary>
        /// The last segment of Name, the one a path is matched against segment by segment; a root
        /// keeps its name without the trailing separator: "C:\" gives "C:", "Favorites:\" gives
        /// "Favorites:". Both separators count, as archives mix them.
        /// </summary>
        public string ShortName
        {
            get
            {
                var trimmed = (Name ?? string.Empty).TrimEnd(Separators);
                if (trimmed.Length == 0)
                {
                    return Name ?? string.Empty;
                }

                return trimmed.Substring(trimmed.LastIndexOfAny(Separators) + 1);
            }
        }

        /// <summary>
        /// The extension of ShortName with its dot, e.g. ".log"; empty for a directory.
        /// </summary>
        public string Extension
        {
            get
            {
                if (IsDirectory)
                {
                    return string.Empty;
                }

                var shortName = ShortName;
                var dot = shortName.LastIndexOf('.');
                return dot < 0 || dot == shortName.Length - 1 ? string.Empty : shortName.Substring(dot);
            }
        }

        public string NameWithoutExtension
        {
            get
            {
                var shortName = ShortName;
                var extension = Extension;
                return extension.Length == 0 ? shortName : shortName.Substring(0, shortName.Length - extension.Length);
            }
        }

        /// <summary>
        /// The name to hand back to the repository for this item. It is Name as the repository gave
        /// it: archive and favourite names are not file-system paths, so they are not made full
        /// (Path.GetFullPath would throw on "Favorites:\x" or move "a.zip\x" under the current
        /// directory).
        /// </summary>
        public string ResolvedName => Name;

        /// <summary>
        /// The file's details on disk, read once; null when Name names nothing that can be read.
        /// </summary>
        private FileSystemInfo GetFileSystemInfo()
        {
            if (!_fileSystemInfoRead)
            {
                _fileSystemInfoRead = true;
                try
                {
                    FileSystemInfo info = IsDirectory ? new DirectoryInfo(Name) : new FileInfo(Name);
                    if (info.Exists)
                    {
                        _fileSystemInfo = info;
                    }
                }
                catch (Exception)
                {
                    // An invalid or unsupported path has no details on disk.
                }
            }

            return _fileSystemInfo;
        }
    }
}
