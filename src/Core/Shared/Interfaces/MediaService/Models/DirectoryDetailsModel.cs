namespace Core.Shared.Interfaces.MediaService.Models
{
    /// <summary>
    /// A directory as a file repository lists it.
    /// </summary>
    public class DirectoryDetailsModel : FileDetailsModel
    {
        public override bool IsDirectory => true;
    }
}
