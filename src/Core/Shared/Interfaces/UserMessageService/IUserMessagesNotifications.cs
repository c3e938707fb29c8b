using Core.Shared.Interfaces.Notifications;
using Core.Shared.Interfaces.UserMessageService.Models;

namespace Core.Shared.Interfaces.UserMessageService
{
    /// <summary>
    /// What the user message service reports to whoever presents the messages and waits for them.
    /// </summary>
    public interface IUserMessagesNotifications
    {
        INotification<UserMessageModel> UserMessageAdded { get; }
        INotification<(UserMessageModel, UserMessageConfirmedResult)> UserMessageConfirmed { get; }
        INotification<ProgressUserMessageModel> ProgressUpdated { get; }
        INotification<ProgressUserMessageModel> ProgressCompleted { get; }
        INotification<ProgressUserMessageModel> CancelProgressRequested { get; }
        INotification<InputUserMessageModel> InputProvided { get; }
    }
}
