/*
 * Exposes one or more archive files on disk as read-only devices of a file repository, each
 * archive acting as a drive whose root path is the archive's file name. The constructor queues
 * each distinct file name on Dispatcher. There it is opened, a subclass turns the stream into
 * entries, the archive is stored in the Archives dictionary and DeviceAdded is raised on the
 * notification dispatcher. Every read and write of Archives in this class runs as work on
 * Dispatcher, including the interface queries, which post the private lookups and return their
 * tasks. Paths given to the queries must begin with an archive's root path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Notifications;

using CompareMethod = Microsoft.VisualBasic.CompareMethod;
using Microsoft.VisualBasic.CompilerServices;

namespace Core.Shared.Utilities.MediaService
{
    public abstract class ArchiveFileRepositoryBase<TArchiveEntry> : DisposableObjectBase, IFileRepository, IFileRepositoryNotifications
    {
        /// <summary>
        /// Per-archive state kept in Archives: the entries built by the subclass and the device
        /// model reported to callers. It derives from Empty so GetArchive can return a sentinel
        /// instead of null.
        /// </summary>
        private sealed class Archive : Empty
        {
            public DateTime DateModified { get; set; }

            public ArchiveEntry<TArchiveEntry>[] Entries { get; set; }

            public DeviceModel DeviceModel { get; set; }
        }

        /// <summary>
        /// Called once per successfully named archive, with its path and an open read stream. Each
        /// entry's FileName is looked up against the whole path below the archive root, its
        /// DirectoryName drives folder listings, and IsFile separates files from folder entries.
        /// </summary>
        protected abstract ArchiveEntry<TArchiveEntry>[] CreateArchiveEntries(string archiveFileName, Stream stream);

        protected ILog Log { get; }

        private IDispatcher DispatcherForNotifications { get; }

        private IDispatcher Dispatcher { get; }

        /// <summary>
        /// Raised once per archive that is opened and added.
        /// </summary>
        private Notification<DeviceModel> DeviceAdded { get; } = new Notification<DeviceModel>(nameof(DeviceAdded));

        private Notification<DeviceModel> DeviceUpdated { get; } = new Notification<DeviceModel>(nameof(DeviceUpdated));

        private Notification<DeviceModel> DeviceRemoved { get; } = new Notification<DeviceModel>(nameof(DeviceRemoved));

        /// <summary>
        /// Keyed by root path: the bare file name, or the full path when that name is already
        /// taken.
        /// </summary>
        private Dictionary<string, Archive> Archives { get; } = new Dictionary<string, Archive>();

        protected ArchiveFileRepositoryBase(IDisposeStack disposeStack, IDispatcher dispatcher, IDispatcher dispatcherForNotifications, IEnumerable<string> fullFileNames) : base(disposeStack)
        {
            Dispatcher = dispatcher;
            DispatcherForNotifications = dispatcherForNotifications;
            Log = LogFactory.GetLog(GetType());

            // NOTE: Archives must be opened on same dispatcher that would be used for notifications.
            foreach (string fullFileName in fullFileNames.Distinct())
            {
                // Opening and adding run together in one posted call, so OpenArchive's
                // name-collision check sees the archives already added by earlier posts.
                Dispatcher.Post(() => { AddArchiveFile(OpenArchive(fullFileName)); });
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            if (disposing)
            {
                // Runs on Dispatcher like every other access to Archives, so clearing cannot
                // interleave with a queued open or query.
                Dispatcher.Invoke(() => RemoveAllArchiveFiles());
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Helper for subclasses: logs and returns an empty string if Path.GetDirectoryName throws,
        /// while the null it returns for a root or null path passes through.
        /// </summary>
        protected string GetDirectoryName(string fileName)
        {
            try
            {
                return Path.GetDirectoryName(fileName);
            }
            catch (Exception ex)
            {
                Log.WriteError($"Can not get directory name for {fileName}.{Environment.NewLine}{ex}");
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns default, a pair of nulls, when the name has no file part or anything throws;
        /// AddArchiveFile then ignores the result. Example: "C:\x\a.zip" is keyed "a.zip", and a
        /// later "D:\y\a.zip" is keyed "D:\y\a.zip".
        /// </summary>
        private (string rootPath, Archive archive) OpenArchive(string archiveFileName)
        {
            try
            {
                string rootPath = Path.GetFileName(archiveFileName);
                if (String.IsNullOrEmpty(rootPath))
                    return default;
                // A second archive of the same name in another folder goes under its full name.
                if (Archives.ContainsKey(rootPath))
                    rootPath = Path.GetFullPath(archiveFileName);

                // The stream is not closed here; it is pushed on the dispose stack and handed to
                // CreateArchiveEntries, so the entries can be built from an open stream.
                var stream = DisposeStack.Push(new FileStream(archiveFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                var entries = CreateArchiveEntries(archiveFileName, stream);

                // The device reports the archive file's length as its size, no free space and
                // read-only, matching the interface members that reject every write.
                var archive = new Archive()
                {
                    DateModified = new FileInfo(archiveFileName).LastWriteTime,
                    Entries = entries,
                    DeviceModel = new DeviceModel()
                    {
                        Type = DeviceType.Archive,
                        Label = "Archive",
                        SizeInBytes = (UInt64)stream.Length,
                        FreeSpaceInBytes = 0,
                        MediaPresent = true,
                        RootPath = rootPath,
                        IsReadOnly = true
                    }
                };

                return ValueTuple.Create(rootPath, archive);
            }
            catch (Exception ex)
            {
                Log.WriteError($"Can not open {archiveFileName}.{Environment.NewLine}{ex}");
                return default;
            }
        }

        private void AddArchiveFile((string rootPath, Archive archive) args)
        {
            // Skips the default pair OpenArchive returns on failure.
            if (args.rootPath == null || args.archive == null)
                return;

            // The key is new: Distinct in the constructor removes identical full paths, and
            // OpenArchive gives a second archive of the same name its full path.
            Archives.Add(args.rootPath, args.archive);
            // Raised only after the archive is in the dictionary, so a listener that queries the
            // new root path finds it.
            DispatcherForNotifications.Raise(DeviceAdded, args.archive.DeviceModel, DispatcherPriority.Send);
        }

        private void RemoveAllArchiveFiles()
        {
            Archives.Clear();
        }

        /// <summary>
        /// Returns the first archive whose key is the path or a prefix ending at a separator.
        /// Example: "a.zip\docs\x.txt" resolves to key "a.zip". When nothing matches, callers get a
        /// sentinel and test IsEmpty rather than null.
        /// </summary>
        private Archive GetArchive(string path)
        {
            foreach (var kv in Archives)
            {
                // The whole key must start the path, so a path under "a.zip2" never resolves to
                // "a.zip".
                if (path == kv.Key || path.StartsWith(kv.Key + Path.DirectorySeparatorChar))
                    return kv.Value;
            }

            return Empty<Archive>.Instance;
        }

        private static ArchiveEntry<TArchiveEntry> GetArchiveEntry(Archive zipFile, string fileName)
        {
            // Exact string match on the entry's FileName, which is the path relative to the
            // archive root.
            var entry = zipFile.Entries.FirstOrEmpty(x => x.FileName == fileName);
            return entry;
        }

        /// <summary>
        /// Lists the files directly inside one archive folder, or inside every folder matching a
        /// pattern when the path contains "*".
        /// </summary>
        private Result<FileDetailsModel[]> GetFiles(string path)
        {
            if (path.IsNullOrEmpty())
                return (Result<FileDetailsModel[]>)Result.Failed(Strings.string_NoPath);

            var archive = GetArchive(path);
            if (archive.IsEmpty)
                return (Result<FileDetailsModel[]>)Result.Failed(Strings.string_NoArchive.FormatInvariant(path));

            var files = new List<FileDetailsModel>();

            // Strips the root path and one leading separator. Example: root "a.zip", path
            // "a.zip\docs" gives "docs"; path "a.zip" gives "", which matches top-level files.
            string relativePath = path.Remove(0, archive.DeviceModel.RootPath.Length);
            if (relativePath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                relativePath = relativePath.Remove(0, 1);

            // Both sides are upper-cased, so folder matching here ignores case.
            relativePath = relativePath.ToUpperInvariant();

            bool hasWildChar = relativePath.Contains("*");
            foreach (var archiveEntry in archive.Entries)
            {
                if (!archiveEntry.IsFile)
                    continue;

                var directoryName = archiveEntry.DirectoryName.ToUpperInvariant();
                // With a "*" the folder name is matched by the Visual Basic Like operator, so
                // "DOCS\*" matches "DOCS\2020". Without one, only an exact folder match counts, so
                // subfolders are not included.
                if ((hasWildChar && LikeOperator.LikeString(directoryName, relativePath, CompareMethod.Text)) || relativePath == directoryName)
                {
                    var file = new FileDetailsModel()
                    {
                        Name = archive.DeviceModel.RootPath + Path.DirectorySeparatorChar + archiveEntry.FileName,
                        Size = archiveEntry.Size,
                        Modified = archiveEntry.LastWriteTime
                    };

                    files.Add(file);
                }
            }

            return Result.OK(files.ToArray());
        }

        /// <summary>
        /// Lists the immediate child folders of a path, derived from the folder names of all
        /// entries, because folders need not have their own entries. Unlike GetFiles, the prefix
        /// test here is not upper-cased.
        /// </summary>
        private Result<DirectoryDetailsModel[]> GetDirectories(string path)
        {
            if (path.IsNullOrEmpty())
                return (Result<DirectoryDetailsModel[]>)Result.Failed(Strings.string_NoPath);

            var archive = GetArchive(path);
            if (archive.IsEmpty)
                return (Result<DirectoryDetailsModel[]>)Result.Failed(Strings.string_NoArchive.FormatInvariant(path));

            string relativePath = path.Remove(0, archive.DeviceModel.RootPath.Length);
            if (relativePath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                relativePath = relativePath.Remove(0, 1);

            var directories = new List<DirectoryDetailsModel>();
            foreach (var archiveEntry in archive.Entries)
            {
                if (String.IsNullOrEmpty(archiveEntry.DirectoryName) || !archiveEntry.DirectoryName.StartsWith(relativePath))
                    continue;

                // Example: relativePath "docs" and entry folder "docs\img\x" give "\img\x"; after
                // trimming and splitting, the child is "img", named Path.Combine(path, "img"). At
                // the root, relativePath is "" and the first segment of each folder name is taken.
                string candidate = archiveEntry.DirectoryName.Remove(0, relativePath.Length);
                // The match must end at a separator, so a folder "logs" is no child "s" of "log".
                if (relativePath.Length > 0 && !candidate.StartsWith(Path.DirectorySeparatorChar.ToString()))
                    continue;
                candidate = candidate.TrimStart(Path.DirectorySeparatorChar);
                if (String.IsNullOrEmpty(candidate))
                    continue;

                // This is root directory.
                var splitted = candidate.Split(Path.DirectorySeparatorChar);
                candidate = Path.Combine(path, splitted[0]);

                // True when no child of that name has been added yet; the first entry seen for a
                // child supplies its Modified time.
                bool matchingDirectoryFound = directories.All(x => x.Name != candidate);
                if (!matchingDirectoryFound)
                    continue;

                var directory = new DirectoryDetailsModel()
                {
                    Name = candidate,
                    Modified = archiveEntry.LastWriteTime
                };

                directories.Add(directory);
            }

            return Result.OK(directories.ToArray());
        }

        /// <summary>
        /// Runs synchronously on Dispatcher despite its name; a failure from GetFiles is returned
        /// before folders are listed.
        /// </summary>
        private Result<(FileDetailsModel[] files, DirectoryDetailsModel[] directories)> GetFilesAndDirectoriesAsync(string path)
        {
            var filesResult = GetFiles(path);
            if (!filesResult.Succeeded)
                return (Result<(FileDetailsModel[] files, DirectoryDetailsModel[] directories)>)Result.Failed(filesResult.Message);

            var directoriesResult = GetDirectories(path);
            if (!directoriesResult.Succeeded)
                return (Result<(FileDetailsModel[] files, DirectoryDetailsModel[] directories)>)Result.Failed(directoriesResult.Message);

            var pair = ValueTuple.Create(filesResult.Value, directoriesResult.Value);
            return Result.OK(pair);
        }

        /// <summary>
        /// True only for an entry whose relative path matches exactly and is a file, not a folder
        /// entry.
        /// </summary>
        private bool FileExists(string fileName)
        {
            if (fileName.IsNullOrEmpty())
                return false;

            var archive = GetArchive(fileName);
            if (archive.IsEmpty)
                return false;

            string relativePath = fileName.Remove(0, archive.DeviceModel.RootPath.Length);
            if (relativePath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                relativePath = relativePath.Remove(0, 1);

            var archiveEntry = GetArchiveEntry(archive, relativePath);
            if (!archiveEntry.IsEmpty && archiveEntry.IsFile)
                return true;

            return false;
        }

        /// <summary>
        /// A path counts as a folder if it is an archive root, holds files directly, or yields a
        /// child folder whose name contains the path.
        /// </summary>
        private bool DirectoryExists(string path)
        {
            if (path.IsNullOrEmpty())
                return false;

            var archive = GetArchive(path);
            if (archive.IsEmpty)
                return false;

            if (archive.DeviceModel.RootPath == path)
                return true;

            var filesResult = GetFiles(path);
            if (filesResult.Succeeded && !filesResult.Value.IsNullOrEmpty())
                return true;

            var directoriesResult = GetDirectories(path);
            return directoriesResult.Succeeded && directoriesResult.Value.Any(x => x.Name.Contains(path));
        }

        /// <summary>
        /// Extracts one entry to a real file outside the archive; the target is written through the
        /// entry, not this repository.
        /// </summary>
        private Result<FileDetailsModel> CopyFile(string sourceFileName, string targetFileName)
        {
            var archive = GetArchive(sourceFileName);
            if (archive.IsEmpty)
                return (Result<FileDetailsModel>)Result.Failed(Strings.string_NoArchive.FormatInvariant(sourceFileName));

            string relativePath = sourceFileName.Remove(0, archive.DeviceModel.RootPath.Length);
            if (relativePath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                relativePath = relativePath.Remove(0, 1);

            var entry = GetArchiveEntry(archive, relativePath);
            // Both checks are kept, so neither a null nor the sentinel from FirstOrEmpty reaches
            // ExtractTo.
            if (entry == null || entry.IsEmpty)
                return (Result<FileDetailsModel>)Result.Failed(Strings.string_NoAssociatedArchiveEntry);

            var rc = entry.ExtractTo(targetFileName);
            if (!rc.Succeeded)
                return (Result<FileDetailsModel>)Result.Failed(rc.Message);

            // Gives the copy the entry's time, not the extraction time, and is done before the
            // result model is built from the target file.
            OverwriteLastWriteTime(targetFileName, entry.LastWriteTime);

            var fileModel = targetFileName.ToFileDetailsModel();
            return Result.OK(fileModel);
        }

        /// <summary>
        /// A failed timestamp update does not fail the copy, which has already succeeded.
        /// </summary>
        private static void OverwriteLastWriteTime(string targetFileName, DateTime lastWriteTime)
        {
            try
            {
                File.SetLastWriteTime(targetFileName, lastWriteTime);
            }
            catch (Exception)
            {
                // Just ignore...
            }
        }

        #region IFileRepository Members

        /// <summary>
        /// The private notifications are exposed only through the interface, so just this class can
        /// raise them.
        /// </summary>
        INotification<DeviceModel> IFileRepositoryNotifications.DeviceAdded => DeviceAdded;

        INotification<DeviceModel> IFileRepositoryNotifications.DeviceUpdated => DeviceUpdated;

        INotification<DeviceModel> IFileRepositoryNotifications.DeviceRemoved => DeviceRemoved;

        IFileRepositoryNotifications IFileRepository.Notifications => this;

        IDispatcher IFileRepository.Dispatcher => Dispatcher;

        bool IFileRepository.IsReadOnly => true;

        bool IFileRepository.IsArchive => true;

        /// <summary>
        /// Snapshots the device models on Dispatcher, so archives still queued for opening are not
        /// listed yet.
        /// </summary>
        Task<DeviceModel[]> IFileRepository.GetDevicesAsync()
        {
            return Dispatcher.PostAsync(() => Archives.Values.Select(y => y.DeviceModel).ToArray());
        }

        Task<Result<FileDetailsModel[]>> IFileRepository.GetFilesAsync(string path)
        {
            return Dispatcher.PostAsync(() => GetFiles(path));
        }

        Task<Result<DirectoryDetailsModel[]>> IFileRepository.GetDirectoriesAsync(string path)
        {
            return Dispatcher.PostAsync(() => GetDirectories(path));
        }

        Task<Result<(FileDetailsModel[] files, DirectoryDetailsModel[] directories)>> IFileRepository.GetFilesAndDirectoriesAsync(string path)
        {
            return Dispatcher.PostAsync(() => GetFilesAndDirectoriesAsync(path));
        }

        Task<Result> IFileRepository.CreateDirectoryAsync(string path)
        {
            // Every write operation fails at once with "Read-only" and never touches Dispatcher.
            return Task.FromResult(Result.Failed("Read-only"));
        }

        Task<Result> IFileRepository.DeleteDirectoryAsync(string path)
        {
            return Task.FromResult(Result.Failed("Read-only"));
        }

        Task<Result<FileDetailsModel>> IFileRepository.CopyFileAsync(string sourceFileName, string targetFileName)
        {
            return Dispatcher.PostAsync(() => CopyFile(sourceFileName, targetFileName));
        }

        Task<Result> IFileRepository.DeleteFileAsync(string fileName)
        {
            return Task.FromResult(Result.Failed("Read-only"));
        }

        Task<bool> IFileRepository.FileExistsAsync(string path)
        {
            return Dispatcher.PostAsync(() => FileExists(path));
        }

        Task<bool> IFileRepository.DirectoryExistsAsync(string path)
        {
            return Dispatcher.PostAsync(() => DirectoryExists(path));
        }

        /// <summary>
        /// Archive paths are already the repository's full names, so the path is returned
        /// unchanged.
        /// </summary>
        Task<string> IFileRepository.GetFullPathAsync(string path)
        {
            return Task.FromResult(path);
        }

        Task<string> IFileRepository.GetPathRootAsync(string path)
        {
            return Task.FromResult(String.Empty);
        }

        Task<string> IFileRepository.GetSpecialFolderAsync(Environment.SpecialFolder revertToSpecialFolder)
        {
            return Task.FromResult(String.Empty);
        }

        /// <summary>
        /// Archives are not watched: an empty watch ID is returned, and unwatching completes at
        /// once.
        /// </summary>
        Task<string> IFileRepository.WatchDirectoryAsync(string subscriptionID, string path)
        {
            return Task.FromResult(String.Empty);
        }

        Task IFileRepository.UnwatchDirectoryAsync(string watchID)
        {
            return Task.CompletedTask;
        }

        #endregion IFileRepository Members
    }
}
