/*
 * Lists a fixed collection of recent file paths as one flat, read-only search device rooted at
 * R:\. Each file listing ignores the requested path, converts every distinct stored path into a
 * file model, drops models that come back empty and stores their total size on the device.
 * Directory listings are always empty.
 */
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Translations;
using Core.Shared.Utilities.FileAndDisk;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.MediaService
{
    public sealed class RecentFilesRepository : SimpleFileRepository
    {
        /// <summary>
        /// Paths given to the base listing methods must start with this root, or the base rejects
        /// them before GetFilesAsync runs.
        /// </summary>
        private static string RootPath => @"R:\";

        private ICollection<string> RecentFiles { get; }

        public RecentFilesRepository(ICollection<string> recentFiles) : base(DeviceType.Search, Strings.string_RecentFiles, RootPath)
        {
            RecentFiles = recentFiles;
        }

        /// <inheritdoc/>
        protected override Task<Result<FileDetailsModel[]>> GetFilesAsync(string path)
        {
            var files = new List<FileDetailsModel>();
            ulong size = 0;

            // Duplicate paths are removed first, so a path stored twice is counted once; for
            // example, two files of 10 and 20 bytes give a device size of 30.
            string[] specificFiles = RecentFiles.Distinct().ToArray();
            foreach (string item in specificFiles)
            {
                FileDetailsModel file = IOUtils.ToFileDetailsModel(item);
                if (!file.IsEmpty)
                {
                    files.Add(file);
                    size += file.Size;
                }
            }
            // The base constructor adds one device, so First reads that device.
            DeviceModels.First().SizeInBytes = size;

            return Task.FromResult(Result.OK(files.ToArray()));
        }

        /// <inheritdoc/>
        protected override Task<Result<DirectoryDetailsModel[]>> GetDirectoriesAsync(string path)
        {
            return Task.FromResult(Result.OK(new DirectoryDetailsModel[] { }));
        }
    }
}
