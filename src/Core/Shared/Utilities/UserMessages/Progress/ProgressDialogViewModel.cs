/*
 * Drives a progress dialog for one ProgressUserMessageModel. The full constructor keeps the model
 * and builds a cancel command that is enabled only when the model is cancelable. It also
 * subscribes to the global ProgressUpdated notification. Each update is routed to the UI thread,
 * filtered by the model's Id and copied into Progress. Cancelling only forwards a request to the
 * global user messages; this class neither completes nor closes anything itself.
 */
using Core.Shared.Interfaces.Dialogs;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Interfaces.UserMessageService.Models;
using Core.Shared.Utilities.Dialogs;
using Core.Shared.Utilities.Global;
using System.Globalization;

namespace Core.Shared.Utilities.UserMessages.Progress
{
    /// <summary>
    /// Progress Dialog
    /// </summary>
    public sealed class ProgressDialogViewModel : DialogContext<ProgressDialogViewModel>
    {
        #region Private properties

        /// <summary>ProgressUserMessage</summary>
        private ProgressUserMessageModel ProgressUserMessage { get; }

        #endregion Private properties

        #region Public properties

        /// <summary>Description</summary>
        public string Description => ProgressUserMessage.Description.Translate(CultureInfo.CurrentCulture);

        /// <summary>Message</summary>
        public string Message => ProgressUserMessage.Message.Translate(CultureInfo.CurrentCulture, ProgressUserMessage.MessageArguments);

        /// <summary>IsIndeterminate</summary>
        public bool IsIndeterminate => ProgressUserMessage.IsIndeterminate;
        
        /// <summary>IsCancelable</summary>
        public bool IsCancelable => ProgressUserMessage.IsCancelable;

        /// <summary>Progress value</summary>
        public int Progress
        {
            get => GetProperty<int>();
            set => SetProperty(value);
        }

        /// <summary>CancelCommand</summary>
        public ICommandEx CancelCommand { get; }

        #endregion Public properties

        #region Constructors & Destructors

        /// <summary>
        /// Class constructor
        /// </summary>
        public ProgressDialogViewModel()
        {
            // Without the injected services this constructor sets a fixed message and a progress
            // of 50. CancelCommand stays null and no progress subscription is made.
            ProgressUserMessage = new ProgressUserMessageModel { Message = "Some Message" };
            Progress = 50;
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        public ProgressDialogViewModel(
            IDisposeStack disposeStack,
            IDispatcher uiDispatcher,
            IDialogs dialogs,
            ProgressUserMessageModel progressUserMessage)
            : base(disposeStack, uiDispatcher, dialogs)
        {
            ProgressUserMessage = progressUserMessage;

            // CanExecute reads IsCancelable, which comes straight from the model, so a
            // non-cancelable progress yields a command that cannot run.
            CancelCommand = CreateCommand(Cancel, () => IsCancelable);
            // ProgressUpdated is one notification shared by every progress message. DisposeStack
            // is handed to Associate together with the handler.
            GlobalShortcut.LocalUserMessages.Notifications.ProgressUpdated.Associate(DisposeStack, OnProgressUpdated);
        }

        /// <summary>
        /// Show this dialog
        /// </summary>
        protected override void ShowOnOwnUIThread(IDialogs dialogs)
        {
            throw new System.NotSupportedException();
        }

        #endregion Constructors & Destructors

        #region Private methods

        private void OnProgressUpdated(
            ProgressUserMessageModel progressUserMessage)
        {
            // Notifications are raised through a separate notifications dispatcher and can arrive
            // off the UI thread. Routing through UIDispatcher keeps HandleProgressUpdated, and
            // with it the Progress setter, on the UI thread.
            UIDispatcher.PostWhenNotOnYourThread(() => HandleProgressUpdated(progressUserMessage));
        }

        /// <summary>
        /// This is always called on the UI-Thread!
        /// </summary>
        private void HandleProgressUpdated(ProgressUserMessageModel progressUserMessage)
        {
            // Every open progress dialog receives every update, so the Id decides ownership. For
            // example, a dialog showing message A ignores an update for message B and keeps its
            // current Progress.
            if (ProgressUserMessage.Id != progressUserMessage.Id)
            {
                return;
            }

            Progress = progressUserMessage.Progress;
        }

        private void Cancel()
        {
            // This only requests cancellation. Progress and the dialog state stay as they are.
            GlobalShortcut.LocalUserMessages.CancelProgress(ProgressUserMessage);
        }

        #endregion Private methods
    }
}
