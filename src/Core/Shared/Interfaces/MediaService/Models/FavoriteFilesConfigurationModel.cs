namespace Core.Shared.Interfaces.MediaService.Models
{
    /// <summary>
    /// A favourites file, read from JSON: its favourites either replace the bundled defaults or
    /// come after them.
    /// </summary>
    public class FavoriteFilesConfigurationModel
    {
        public bool ReplaceExistingFavorites { get; set; }
        public FavoriteFilesModel[] Favorites { get; set; } = [];
    }
}
