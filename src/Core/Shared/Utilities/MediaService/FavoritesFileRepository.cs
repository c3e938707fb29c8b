/*
 * Read-only file tree built from an in-memory map. The favorites root lists each map key as a
 * directory, and any other path lists the files of the first key whose Name equals that path.
 */
namespace Core.Shared.Utilities.MediaService
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Core.Shared.Interfaces.Generics;
	using Core.Shared.Interfaces.MediaService.Models;
	using Core.Shared.Translations;

	public sealed class FavoritesFileRepository : SimpleFileRepository
	{
		private IDictionary<DirectoryDetailsModel, FileDetailsModel[]> Favorites { get; }

		public FavoritesFileRepository(IDictionary<DirectoryDetailsModel, FileDetailsModel[]> favorites) : base(DeviceType.Other, Strings.string_Favorites, Constants.FavoritesRootPath)
		{
			Favorites = favorites;
		}

		protected override Task<Result<FileDetailsModel[]>> GetFilesAsync(string path)
		{
			// Matching is by the key's Name, not by key identity. An unknown name gives an empty
			// array and still succeeds.
			return Task.FromResult(Result.OK(Favorites.FirstOrDefault(x => x.Key.Name == path).Value ?? System.Array.Empty<FileDetailsModel>()));
		}

		protected override Task<Result<DirectoryDetailsModel[]>> GetDirectoriesAsync(string path)
		{
			// Only the root path has subdirectories, so the tree is one level deep.
			return Task.FromResult(Result.OK(path == Constants.FavoritesRootPath
				? Favorites.Keys.ToArray()
				: System.Array.Empty<DirectoryDetailsModel>()));
		}
	}
}
