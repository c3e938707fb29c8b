namespace Core.Shared.Interfaces.UserMessageService.Models
{
    /// <summary>
    /// A progress shown to the user; Progress is a percentage.
    /// </summary>
    public class ProgressUserMessageModel : UserMessageModel
    {
        public bool IsIndeterminate { get; set; }
        public bool IsCancelable { get; set; }
        public bool IsCompleted { get; set; }
        public ushort Progress { get; set; }
    }
}
