namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// A folder path paired with a flag saying whether it is selected.
    /// </summary>
    public sealed class LogFolder : Empty
    {
        public string Folder { get; set; }

        public bool Selected { get; set; }
    }
}
