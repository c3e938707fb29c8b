/*
 * One row of the last-used list: its text, whether it may be deleted, and a DeleteCommand. The
 * command passes the row itself to the owner's delete callback and is enabled only while CanDelete
 * is true.
 */
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Utilities.MVVM;
using Core.Shared.Utilities.Process;
using System;

namespace Core.Shared.Utilities.UserMessages.Input
{
    public sealed class LastUsedViewModel : ViewModelBase
    {
        #region Construction

        // For designer
        public LastUsedViewModel()
        {
            // The designer constructor only calls RunningInDesigner and discards the result, so
            // DeleteCommand stays null here.
            HostingEnvironment.RunningInDesigner();
        }

        public LastUsedViewModel(IDisposeStack disposeStack, IDispatcher uiDispatcher, Action<LastUsedViewModel> deleteAction)
            : base(disposeStack, uiDispatcher)
        {
            DeleteCommand = CreateCommand(() => deleteAction(this), () => CanDelete);
        }

        #endregion

        #region Public

        public string Description
        {
            get => GetProperty<string>();
            set => SetProperty(value);
        }

        public bool CanDelete
        {
            get => GetProperty<bool>();
            set => SetProperty(value);
        }

        public ICommandEx DeleteCommand { get; }

        #endregion
    }
}
