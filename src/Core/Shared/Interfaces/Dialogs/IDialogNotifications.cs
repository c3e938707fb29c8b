using Core.Shared.Interfaces.Notifications;

namespace Core.Shared.Interfaces.Dialogs
{
    /// <summary>
    /// What a shown dialog reports: the user asked for Cancel or OK, or the dialog was closed.
    /// </summary>
    public interface IDialogNotifications
    {
        INotification<IDialog> CancelRequested { get; }
        INotification<IDialog> OKRequested { get; }
        INotification<IDialog> Closed { get; }
    }
}
