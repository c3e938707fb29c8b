using System;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;

namespace Core.Shared.Interfaces.Dialogs
{
    /// <summary>
    /// The dialog service, supplied by the application. Show creates the view model with the
    /// dialog's dispose stack and UI dispatcher and shows it; IsShowing fails when no dialog of
    /// that view model type is showing.
    /// </summary>
    public interface IDialogs
    {
        IDispatcher UIDispatcher { get; }

        IDialog Show<TDialogContext>(Func<(IDisposeStack disposeStack, IDispatcher dispatcher), TDialogContext> createViewModel, string parentId = null)
            where TDialogContext : IDialogContext;

        Result<IDialog> IsShowing<TDialogContext>() where TDialogContext : IDialogContext;

        void CloseDialog(string id);
    }
}
