using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Interfaces.Dialogs
{
    /// <summary>
    /// A dialog shown by IDialogs. Task completes when the dialog is closed; DisposeStack lives
    /// as long as the dialog.
    /// </summary>
    public interface IDialog
    {
        IDialogContext DialogContext { get; }
        IDialogNotifications Notifications { get; }
        IDisposeStack DisposeStack { get; }
        Task Task { get; }

        TDialogContext GetDialogContext<TDialogContext>() where TDialogContext : IDialogContext;
        void Hide();
        void Close();
    }
}
