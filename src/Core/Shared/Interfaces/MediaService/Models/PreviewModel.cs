namespace Core.Shared.Interfaces.MediaService.Models
{
    /// <summary>
    /// The preview of a file: a short description, and whether the file needs attention.
    /// </summary>
    public class PreviewModel : Empty
    {
        public string Description { get; set; }
        public bool HasAlert { get; set; }
    }
}
