/*
 * Closes the open dialog of a given context type and awaits its Task, and does nothing when
 * IsShowing reports no such dialog.
 */
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dialogs;

public static class DialogsExtensions
{
    /// <summary>
    /// Closes the dialog and waits until closed.
    /// </summary>
    public static async Task CloseDialogAsync<TDialogContext>(this IDialogs dialogs) where TDialogContext : IDialogContext
    {
        var resultDialog = dialogs.IsShowing<TDialogContext>();
        if(resultDialog.Succeeded)
        {
            resultDialog.Value.Close();
            // Callers resume only after the dialog's Task completes, and a faulted Task rethrows
            // here.
            await resultDialog.Value.Task;
        }
    }
}
