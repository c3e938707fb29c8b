/*
 * Loads favorite-file definitions. The defaults come from a JSON resource found by name in the
 * given assembly and namespace. An optional JSON file with the same name in folder either replaces
 * the defaults or is appended to them. Read or parse errors are logged and fall back to the
 * defaults, and an unreadable resource falls back to an empty configuration model.
 */
namespace Core.Shared.Utilities.MediaService
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using Core.Shared.Interfaces.Log;
	using Core.Shared.Interfaces.MediaService.Models;
	using Core.Shared.Utilities.Log;
	using Core.Shared.Utilities.Resources;
	using Newtonsoft.Json;

	public static class FavoriteFiles
	{
		private static ILog? Log { get; } = LogFactory.GetLog(typeof(FavoriteFiles));

		public static FavoriteFilesModel[] GetAllFavoriteFiles(string name, string folder, Assembly assembly, string nameSpace)
		{
			var defaultFavoriteFiles = GetDefaultFavoriteFilesConfigurationModel(name, assembly, nameSpace);
			var path = Path.Combine(folder, name);
			if (!File.Exists(path))
			{
				return defaultFavoriteFiles.Favorites;
			}

			try
			{
				var favorites = JsonConvert.DeserializeObject<FavoriteFilesConfigurationModel>(File.ReadAllText(path));
				// With ReplaceExistingFavorites set, only the file's entries are returned.
				// Otherwise the defaults come first: 3 defaults plus 2 from the file give 5
				// entries, and duplicates are kept.
				return favorites.ReplaceExistingFavorites
					? favorites.Favorites
					: defaultFavoriteFiles.Favorites.Concat(favorites.Favorites).ToArray();
			}
			catch (Exception e)
			{
				Log.WriteError($"Can not read favorites with from {path}.{Environment.NewLine}{e}.");
				return defaultFavoriteFiles.Favorites;
			}
		}

		private static FavoriteFilesConfigurationModel GetDefaultFavoriteFilesConfigurationModel(string name, Assembly assembly, string nameSpace)
		{
			try
			{
				return JsonConvert.DeserializeObject<FavoriteFilesConfigurationModel>(ResourceLoader.LoadString(name, assembly, nameSpace));
			}
			catch (Exception e)
			{
				Log.WriteError($"Can not read favorites with name({name}) from namespace({nameSpace}).{Environment.NewLine}{e}.");
				return new FavoriteFilesConfigurationModel();
			}
		}
	}
}
