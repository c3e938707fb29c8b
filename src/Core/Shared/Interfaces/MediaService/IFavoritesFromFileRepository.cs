using System.Threading.Tasks;
using Core.Shared.Interfaces.MediaService.Models;

namespace Core.Shared.Interfaces.MediaService
{
    /// <summary>
    /// Finds, under a root of a file repository, the files of each configured favourite: one
    /// directory per favourite that has files, and the files of one favourite by its title.
    /// </summary>
    public interface IFavoritesFromFileRepository
    {
        Task<DirectoryDetailsModel[]> GetFavoritesDirectoriesAsync(string root);
        Task<FileDetailsModel[]> GetFavoriteFilesAsync(string root, string title);
    }
}
