/*
 * Resolves favorite definitions against a file repository under a given root. For each favorite,
 * every path of each search entry is joined to the root, listed, stripped of excluded names and
 * filtered by name patterns. Favorites that keep any files become directories named by their
 * titles, dated by their newest file. Files of the favorites named in ExcludingFavorites are
 * removed by file name. Both interface calls run their work through the dispatcher.
 */
using Microsoft.VisualBasic.CompilerServices;

namespace Core.Shared.Utilities.MediaService
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;
	using Core.Shared.Interfaces.Dispatchers;
	using Core.Shared.Interfaces.MediaService;
	using Core.Shared.Interfaces.MediaService.Models;

	public sealed class FavoritesFromFileRepository : IFavoritesFromFileRepository
	{
		/// <summary>
		/// Key made of the favorite title, the full path and the joined excluded names. Entries are
		/// never removed.
		/// </summary>
		private Dictionary<string, FileDetailsModel[]> Cache { get; } = new Dictionary<string, FileDetailsModel[]>();

		private IFileRepository FileRepository { get; }
		private ICollection<FavoriteFilesModel> AllFavoriteFiles { get; }
		private IDispatcher Dispatcher { get; }

		public FavoritesFromFileRepository(IDispatcher dispatcher, IFileRepository fileRepository, ICollection<FavoriteFilesModel> allFavoriteFiles)
		{
			Dispatcher = dispatcher;
			FileRepository = fileRepository;
			AllFavoriteFiles = allFavoriteFiles;
		}

		private static (string cacheKey, string fullPath) GetCacheKey(string favorite, string root, string path)
		{
			// Separators at the end of the root are removed, so "C:\" becomes "C:" before one
			// separator is added back, giving "C:\logs" for the path "logs".
			root = root.TrimEnd(Path.DirectorySeparatorChar);
			var fullPath = $"{root}{Path.DirectorySeparatorChar}{path}";
			return (favorite + "_" + fullPath, fullPath);
		}

		private FileDetailsModel[] GetFiles(string favorite, string root, string path, string[] searchPatterns, string[]? excludedFiles = null)
		{
			var (cacheKey, fullPath) = GetCacheKey(favorite, root, path);
			// The exclusions are part of the key, so a cached result was made with the same ones.
			cacheKey += "_" + string.Join("|", excludedFiles ?? Array.Empty<string>());

			if (Cache.ContainsKey(cacheKey))
			{
				return Cache[cacheKey];
			}

			var files = Array.Empty<FileDetailsModel>();
			// A "?" in the path marks a part that the fallback resolves instead of a direct
			// listing.
			if (fullPath.Contains("?"))
			{
				// Wildcard fallback
				files = GetFilesWithWildcardFallback(fullPath);
			}
			else
			{
				// A failed listing counts as no files. On a read-only repository that empty result
				// is cached as well.
				var stateOK = FileRepository.GetFilesAsync(fullPath).GetSafeResult();
				if (stateOK.Succeeded)
				{
					files = stateOK.Value;
				}
			}

			if (files.Any() && excludedFiles != null && excludedFiles.Length > 0)
			{
				files = files
					.Where(x => !excludedFiles.Contains(x.Name))
					.ToArray();
			}

			// Each pattern gets a leading "*" if it lacks one, so ".log" becomes "*.log" and
			// matches "App.LOG". Text comparison makes the Like match ignore case.
			var favoriteFileDetails = files
				.Where(f => searchPatterns.Any(s =>
				{
					if (!s.StartsWith("*"))
					{
						s = "*" + s;
					}
					return LikeOperator.LikeString(f.Name, s, Microsoft.VisualBasic.CompareMethod.Text);
				}))
				.ToArray();

			// Only results from read-only repositories are cached; a writable repository is listed
			// again on every call.
			if (FileRepository.IsReadOnly)
			{
				Cache.Add(cacheKey, favoriteFileDetails);
			}

			return favoriteFileDetails;
		}

		private FileDetailsModel[] GetFilesWithWildcardFallback(string fullPath)
		{
			// The first try removes every "?", so "C:\logs\?app" becomes "C:\logs\app". This is
			// accepted only if it succeeds and returns at least one file.
			var stateOK = FileRepository.GetFilesAsync(fullPath.Replace("?", string.Empty)).GetSafeResult();
			if (stateOK.Succeeded && !stateOK.Value.IsNullOrEmpty())
			{
				return stateOK.Value;
			}

			// For archives, the text from the first "?" up to the next separator is replaced by
			// "*". For "r\data?x\logs" the text "?x" becomes "*", giving "r\data*\logs". Nothing
			// more is tried if no separator follows.
			if (FileRepository.IsArchive)
			{
				var wildcardIndex = fullPath.IndexOf('?');
				int endIndex = fullPath.IndexOf(Path.DirectorySeparatorChar, wildcardIndex);
				if (wildcardIndex != -1 && endIndex != -1)
				{
					stateOK = FileRepository.GetFilesAsync(fullPath.Replace(fullPath.Substring(wildcardIndex, endIndex - wildcardIndex), "*")).GetSafeResult();
					if (stateOK.Succeeded)
					{
						return stateOK.Value;
					}
				}
			}

			return Array.Empty<FileDetailsModel>();
		}

		private DirectoryDetailsModel[] GetFavoritesDirectories(string root)
		{
			var directories = new List<DirectoryDetailsModel>();
			foreach (var favorite in AllFavoriteFiles)
			{
				string[]? excludedFiles = null;
				if (!string.IsNullOrEmpty(favorite.ExcludingFavorites))
				{
					excludedFiles = GetExcludedFiles(root, favorite);
				}

				var favoriteFileDetails = GetFiles(root, favorite, excludedFiles);
				// A favorite with no files left after exclusions gets no directory, so Max only
				// runs on a non-empty list.
				if (favoriteFileDetails.Any())
				{
					directories.Add(new DirectoryDetailsModel
					{
						Name = favorite.Title,
						Modified = favoriteFileDetails.Max(x => x.Modified)
					});
				}
			}

			return directories.ToArray();
		}

		private string[] GetExcludedFiles(string root, FavoriteFilesModel favoriteFiles)
		{
			var excludingFiles = new List<FileDetailsModel>();
			// Exclusion ids are matched to favorites by Id, and unknown ids are skipped. Excluded
			// favorites are listed without their own exclusions. Only names are kept, so a file
			// with that name in any of this favorite's paths is excluded.
			var excludingFavorites = favoriteFiles.GetExcludingFavorites();
			foreach (var excludingFavorite in excludingFavorites)
			{
				var favorite = AllFavoriteFiles.FirstOrEmpty(x => x.Id == excludingFavorite);
				if (!favorite.IsEmpty)
				{
					excludingFiles.AddRange(GetFiles(root, favorite));
				}
			}
			return excludingFiles.Select(x => x.Name).ToArray();
		}

		private FileDetailsModel[] GetFiles(string root, FavoriteFilesModel favoriteFiles, string[]? excludedFiles = null)
		{
			var favoriteFileDetails = new List<FileDetailsModel>();
			foreach (var fileSearchDetails in favoriteFiles.SearchDetails)
			{
				foreach (var path in fileSearchDetails.GetPaths())
				{
					favoriteFileDetails.AddRange(GetFiles(favoriteFiles.Title, root, path, fileSearchDetails.GetSearchPatterns(), excludedFiles));
				}
			}

			return favoriteFileDetails.ToArray();
		}

		private FileDetailsModel[] GetFavoriteFiles(string root, string title)
		{
			// The favorite is found by title; an unknown title gives an empty array.
			var favoriteFiles = AllFavoriteFiles.FirstOrEmpty(x => x.Title == title);
			if (favoriteFiles.IsEmpty)
			{
				return Array.Empty<FileDetailsModel>();
			}

			// The same exclusions as in the folder listing, so both show the same files.
			var excludedFiles = string.IsNullOrEmpty(favoriteFiles.ExcludingFavorites) ? null : GetExcludedFiles(root, favoriteFiles);
			var favoriteFileDetails = new List<FileDetailsModel>();
			foreach (var fileSearchDetails in favoriteFiles.SearchDetails)
			{
				foreach (var path in fileSearchDetails.GetPaths())
				{
					var fileDetails = GetFiles(title, root, path, fileSearchDetails.GetSearchPatterns(), excludedFiles);
					if (!fileDetails.IsNullOrEmpty())
					{
						favoriteFileDetails.AddRange(fileDetails);
					}
				}
			}

			return favoriteFileDetails.ToArray();
		}

		/// <summary>
		/// The work, including its blocking GetSafeResult calls, runs on the dispatcher instead of
		/// on the caller's thread.
		/// </summary>
		Task<DirectoryDetailsModel[]> IFavoritesFromFileRepository.GetFavoritesDirectoriesAsync(string root)
			=> Dispatcher.PostAsync(() => GetFavoritesDirectories(root));

		Task<FileDetailsModel[]> IFavoritesFromFileRepository.GetFavoriteFilesAsync(string root, string title)
			=> Dispatcher.PostAsync(() => GetFavoriteFiles(root, title));
	}
}
