using System;

namespace Core.Shared.Interfaces.UserMessageService.Models
{
    /// <summary>
    /// A message for the user. Message and Description may be resource ids, which are translated
    /// when shown; Description is empty unless set.
    /// </summary>
    public class UserMessageModel : Empty
    {
        public string Id { get; set; }
        public DateTime TimestampInUTC { get; set; }
        public UserMessageType Type { get; set; }
        public string Source { get; set; }
        public string Context { get; set; }
        public string Target { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Message { get; set; }
        public string[] MessageArguments { get; set; }
        public bool IsHistoryEnabled { get; set; }
    }
}
