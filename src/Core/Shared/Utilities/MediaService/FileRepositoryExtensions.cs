/*
 * Filters a selection of file models down to those the repository reports as existing, checking
 * each by name one after another, and returns the survivors as a deduplicated array.
 */
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.MediaService
{
    public static class FileRepositoryExtensions
    {
        public static async Task<ICollection<FileDetailsModel>> GetFilesFromSelectionAsync(this IFileRepository fileRepository, IEnumerable<FileDetailsModel> selection)
        {
            var files = new List<FileDetailsModel>();
            foreach (FileDetailsModel item in selection)
            {
                if (await fileRepository.FileExistsAsync(item.Name))
                {
                    files.Add(item);
                }
            }

            // Distinct compares models with their default equality comparer.
            return files.Distinct().ToArray();
        }
    }
}
