using System;
using System.Linq;

namespace Core.Shared.Interfaces.MediaService.Models
{
    /// <summary>
    /// One favourite, read from JSON: the files that SearchDetails find under a root are shown
    /// as a folder named Title, less the files of the favourites named in ExcludingFavorites.
    /// </summary>
    public class FavoriteFilesModel : Empty
    {
        public string Id { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Ids of other favourites, separated by commas, e.g. "crashes, traces".
        /// </summary>
        public string ExcludingFavorites { get; set; }

        public FileSearchDetailsModel[] SearchDetails { get; set; } = [];

        /// <summary>
        /// The ids in ExcludingFavorites, trimmed, without empty ones.
        /// </summary>
        public string[] GetExcludingFavorites() =>
            (ExcludingFavorites ?? string.Empty)
                .Split(',')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToArray();
    }
}
