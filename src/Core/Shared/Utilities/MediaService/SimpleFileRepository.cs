/*
 * Provides a read-only repository base that reports one device and leaves file and directory
 * listing to subclasses. Listing calls made through the interface first check that the path starts
 * with a device root and only then call the protected abstract methods. The combined listing
 * fetches files and then directories. Creating, deleting, copying, existence checks and watching
 * throw, while the path helpers use System.IO directly.
 */
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Notifications;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.MediaService
{
    /// <summary>
    /// Members are implemented explicitly, so callers reach them only through IFileRepository or
    /// IFileRepositoryNotifications references, while subclasses supply listings through the two
    /// protected abstract methods.
    /// </summary>
    public abstract class SimpleFileRepository : IFileRepository, IFileRepositoryNotifications
    {
        /// <summary>
        /// Each notification is named after its property and is exposed only through the explicit
        /// interface members below.
        /// </summary>
        private Notification<DeviceModel> DeviceAdded { get; } = new Notification<DeviceModel>(nameof(DeviceAdded));
        private Notification<DeviceModel> DeviceUpdated { get; } = new Notification<DeviceModel>(nameof(DeviceUpdated));
        private Notification<DeviceModel> DeviceRemoved { get; } = new Notification<DeviceModel>(nameof(DeviceRemoved));

        /// <summary>
        /// Path validation, DirectoryExistsAsync and GetSpecialFolderAsync all read this list, so
        /// subclasses can update entries such as a device's size.
        /// </summary>
        protected List<DeviceModel> DeviceModels { get; } = new List<DeviceModel>();

        /// <summary>
        /// The single seeded device is marked present and read-only, in line with IsReadOnly always
        /// returning true.
        /// </summary>
        protected SimpleFileRepository(DeviceType deviceType, string label, string rootPath)
        {
            DeviceModels.Add(new DeviceModel()
            {
                Type = deviceType,
                Label = label,
                RootPath = rootPath,
                MediaPresent = true,
                IsReadOnly = true
            });
        }

        /// <inheritdoc/>
        IFileRepositoryNotifications IFileRepository.Notifications => this;

        /// <inheritdoc/>
        INotification<DeviceModel> IFileRepositoryNotifications.DeviceAdded => DeviceAdded;
        INotification<DeviceModel> IFileRepositoryNotifications.DeviceUpdated => DeviceUpdated;
        INotification<DeviceModel> IFileRepositoryNotifications.DeviceRemoved => DeviceRemoved;

        /// <inheritdoc/>
        IDispatcher IFileRepository.Dispatcher => DummyDispatcher.Instance;

        /// <inheritdoc/>
        bool IFileRepository.IsReadOnly => true;
        bool IFileRepository.IsArchive => false;

        /// <inheritdoc/>
        Task<DeviceModel[]> IFileRepository.GetDevicesAsync()
        {
            // The list is copied into a new array, so a caller changing that array does not add or
            // remove devices here.
            return Task.FromResult(DeviceModels.ToArray());
        }

        /// <inheritdoc/>
        async Task<Result<FileDetailsModel[]>> IFileRepository.GetFilesAsync(string path)
        {
            Result isValidPathResult = IsValidPath(path);
            // When validation fails, the failed Result is returned in place of a typed one, so the
            // subclass listing is not called for a path outside every device root.
            return !isValidPathResult.Succeeded ? isValidPathResult : await GetFilesAsync(path);
        }

        /// <inheritdoc/>
        async Task<Result<DirectoryDetailsModel[]>> IFileRepository.GetDirectoriesAsync(string path)
        {
            Result isValidPathResult = IsValidPath(path);
            return !isValidPathResult.Succeeded ? isValidPathResult : await GetDirectoriesAsync(path);
        }

        /// <inheritdoc/>
        async Task<Result<(FileDetailsModel[] files, DirectoryDetailsModel[] directories)>> IFileRepository.GetFilesAndDirectoriesAsync(string path)
        {
            Result isValidPathResult = IsValidPath(path);
            return !isValidPathResult.Succeeded ? isValidPathResult : await GetFilesAndDirectoriesAsync(path);
        }

        /// <inheritdoc/>
        Task<Result> IFileRepository.CreateDirectoryAsync(string path)
        {
            // Creating and deleting directories and files throw NotSupportedException with the
            // read-only message instead of returning a failed Result.
            throw new NotSupportedException(Strings.string_ReadOnly);
        }
        Task<Result> IFileRepository.DeleteDirectoryAsync(string path)
        {
            throw new NotSupportedException(Strings.string_ReadOnly);
        }

        /// <inheritdoc/>
        Task<Result<FileDetailsModel>> IFileRepository.CopyFileAsync(string sourceFileName, string targetFileName)
        {
            // Copying and existence checks throw with a different message from the read-only
            // operations.
            throw new NotSupportedException(Strings.string_UseFileRepository);
        }
        Task<Result> IFileRepository.DeleteFileAsync(string fileName)
        {
            throw new NotSupportedException(Strings.string_ReadOnly);
        }
        Task<bool> IFileRepository.FileExistsAsync(string fileName)
        {
            throw new NotSupportedException(Strings.string_UseFileRepository);
        }

        /// <inheritdoc/>
        Task<bool> IFileRepository.DirectoryExistsAsync(string path)
        {
            // A path counts as an existing directory when any device root appears anywhere in it;
            // for example, with root R:\ the path R:\x returns true.
            return Task.FromResult(DeviceModels.Any(x => path.Contains(x.RootPath)));
        }
        /// <summary>
        /// Both path helpers apply System.IO rules to the given path without checking it against
        /// the device roots.
        /// </summary>
        Task<string> IFileRepository.GetFullPathAsync(string path)
        {
            return Task.FromResult(System.IO.Path.GetFullPath(path));
        }
        Task<string> IFileRepository.GetPathRootAsync(string path)
        {
            return Task.FromResult(System.IO.Path.GetPathRoot(path));
        }
        Task<string> IFileRepository.GetSpecialFolderAsync(Environment.SpecialFolder revertToSpecialFolder)
        {
            // The requested special folder is ignored, and the first device's root is returned.
            return Task.FromResult(DeviceModels.First().RootPath);
        }
        /// <summary>
        /// Watching and unwatching throw NotSupportedException in the same way as the write
        /// operations.
        /// </summary>
        Task<string> IFileRepository.WatchDirectoryAsync(string subscriptionID, string path)
        {
            throw new NotSupportedException(Strings.string_ReadOnly);
        }
        Task IFileRepository.UnwatchDirectoryAsync(string watchID)
        {
            throw new NotSupportedException(Strings.string_ReadOnly);
        }

        /// <summary>
        /// A path is valid when it starts with some device root, using a case-sensitive comparison.
        /// With root R:\, "R:\a.txt" passes, while "C:\a.txt" and "r:\a.txt" fail with the
        /// invalid-path message.
        /// </summary>
        private Result IsValidPath(string path)
        {
            return DeviceModels.FirstOrEmpty(x => path.StartsWith(x.RootPath)).IsEmpty
                ? Result.Failed(Strings.string_InvalidPath)
                : Result.OK();
        }
        /// <summary>
        /// Files are fetched before directories. If the file listing fails, directories are never
        /// requested, and whichever step fails passes its message on unchanged.
        /// </summary>
        private async Task<Result<(FileDetailsModel[] Files, DirectoryDetailsModel[] Directories)>> GetFilesAndDirectoriesAsync(string path)
        {
            // The path has already been validated by the interface wrapper, so this goes straight
            // to the subclass.
            var getFiles = await GetFilesAsync(path);
            if (!getFiles.Succeeded)
            {
                return Result.Failed(getFiles.Message);
            }

            var getDirectories = await GetDirectoriesAsync(path);
            return !getDirectories.Succeeded
                ? Result.Failed(getDirectories.Message)
                : Result.OK((getFiles.Value, getDirectories.Value));
        }

        /// <summary>
        /// Gets the list of <see cref="FileDetailsModel"/> for a specified <paramref name="path"/>.
        /// </summary>
        protected abstract Task<Result<FileDetailsModel[]>> GetFilesAsync(string path);

        /// <summary>
        /// Gets the list of <see cref="DirectoryDetailsModel"/> for a specified <paramref name="path"/>.
        /// </summary>
        protected abstract Task<Result<DirectoryDetailsModel[]>> GetDirectoriesAsync(string path);
    }
}
