/*
 * Every call is asynchronous; listing and changing calls wrap their answer in Result, so a failure
 * comes back as a value, while path and existence questions answer directly. Device changes are
 * reported through Notifications.
 */
using System;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.MediaService.Models;

namespace Core.Shared.Interfaces.MediaService
{
    /// <summary>
    /// A source of devices, files and directories (the local disks, an archive, favourites or
    /// recent files) that the browse dialog lists through one set of calls.
    /// </summary>
    public interface IFileRepository
    {
        IFileRepositoryNotifications Notifications { get; }
        IDispatcher Dispatcher { get; }
        bool IsReadOnly { get; }
        bool IsArchive { get; }
        Task<DeviceModel[]> GetDevicesAsync();
        Task<Result<FileDetailsModel[]>> GetFilesAsync(string path);
        Task<Result<DirectoryDetailsModel[]>> GetDirectoriesAsync(string path);
        /// <summary>
        /// Gives the files and directories of one path under a single Result, so both succeed or
        /// fail together.
        /// </summary>
        Task<Result<(FileDetailsModel[] files, DirectoryDetailsModel[] directories)>> GetFilesAndDirectoriesAsync(string path);
        Task<Result<FileDetailsModel>> CopyFileAsync(string sourceFileName, string targetFileName);
        Task<Result> DeleteFileAsync(string fileName);
        Task<Result> CreateDirectoryAsync(string path);
        Task<Result> DeleteDirectoryAsync(string path);
        /// <summary>
        /// Path questions go to the repository because its names, such as archive entries, need not
        /// be file-system paths.
        /// </summary>
        Task<string> GetFullPathAsync(string path);
        Task<string> GetPathRootAsync(string path);
        Task<string> GetSpecialFolderAsync(Environment.SpecialFolder specialFolder);
        Task<bool> FileExistsAsync(string path);
        Task<bool> DirectoryExistsAsync(string path);
        Task<string> WatchDirectoryAsync(string subscriptionID, string path);
        Task UnwatchDirectoryAsync(string watcherID);
    }
}
