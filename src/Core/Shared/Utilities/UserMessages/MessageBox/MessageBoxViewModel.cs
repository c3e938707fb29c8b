/*
 * Builds the view model for a message box dialog from a UserMessageModel. The constructor
 * translates the description and the message into the current culture once and copies the message
 * type. Result is left to be set from outside. Values are stored through the GetProperty and
 * SetProperty calls of DialogContext.
 */
using System.Globalization;
using Core.Shared.Interfaces.Dialogs;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.UserMessageService.Models;
using Core.Shared.Utilities.Dialogs;
using System;

namespace Core.Shared.Utilities.UserMessages.MessageBox
{
    /// <summary>
    /// Message Box Dialog
    /// </summary>
    public sealed class MessageBoxViewModel : DialogContext<MessageBoxViewModel>
    {
        #region Public properties

        /// <summary>Description</summary>
        public string Description
        {
            get => GetProperty<string>();
            set => SetProperty(value);
        }

        /// <summary>Message</summary>
        public string Message
        {
            get => GetProperty<string>();
            set => SetProperty(value);
        }

        /// <summary>Type</summary>
        public UserMessageType Type
        {
            get => GetProperty<UserMessageType>();
            private set => SetProperty(value);
        }

        /// <summary>UserResult</summary>
        public UserMessageConfirmedResult Result
        {
            get => GetProperty<UserMessageConfirmedResult>();
            set => SetProperty(value);
        }

        #endregion Public properties

        #region Constructors & Destructors

        public MessageBoxViewModel(
            IDisposeStack disposeStack,
            IDispatcher uiDispatcher,
            IDialogs dialogs,
            UserMessageModel userMessage)
            : base(disposeStack, uiDispatcher, dialogs)
        {
            // Translation runs once here with the culture that is current at construction, so a
            // later culture change does not update Description or Message. The message arguments
            // go to Translate together with the message text.
            Description = userMessage.Description.Translate(CultureInfo.CurrentCulture);
            Message = userMessage.Message.Translate(CultureInfo.CurrentCulture, userMessage.MessageArguments);
            // Type has a private setter, so it is fixed by the model passed in and cannot be
            // reassigned from outside.
            Type = userMessage.Type;

        }

        /// <summary>
        /// Show this dialog
        /// </summary>
        protected override void ShowOnOwnUIThread(IDialogs dialogs)
        {
            // This override throws NotSupportedException on every call, so showing this dialog
            // cannot go through ShowOnOwnUIThread.
            throw new System.NotSupportedException();
        }

        #endregion Constructors & Destructors
    }
}
