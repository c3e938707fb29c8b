/*
 * Keeps the pending user messages in memory and announces their life cycle through notifications.
 * Each Post or Request method builds a model with a fresh GUID Id and a UTC timestamp. It stores
 * the model in a dictionary keyed by that Id and raises UserMessageAdded. Confirming, updating,
 * completing, cancelling and providing input look the message up again by Id. They return silently
 * for unknown Ids, act on the stored instance and raise the matching notification. Only
 * ConfirmUserMessage and CompleteProgress remove an entry.
 */
using System.Collections.Generic;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.UserMessageService;
using Core.Shared.Interfaces.UserMessageService.Models;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Utilities.DateTimeZone;
using Core.Shared.Utilities.Notifications;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.UserMessages
{
    /// <summary>
    /// User Messages, used to show messages to the user which cannot be handled in code.
    /// E.g. some information dialog or an input I'm waiting for.
    /// </summary>
    public sealed class UserMessages : DisposableObjectBase, IUserMessages, IUserMessagesNotifications
    {
        #region Private properties

        /// <summary>Dispatcher for notifications</summary>
        private IDispatcher DispatcherForNotifications { get; }

        /// <summary>Notification that a user message was added</summary>
        private Notification<UserMessageModel> UserMessageAdded { get; } = new Notification<UserMessageModel>("UserMessageAdded");

        /// <summary>Notification that a user message confirmed</summary>
        private Notification<(UserMessageModel, UserMessageConfirmedResult)> UserMessageConfirmed { get; } = new Notification<(UserMessageModel, UserMessageConfirmedResult)>("UserMessageConfirmed");
        
        /// <summary>Notification that a progress is updated</summary>
        private Notification<ProgressUserMessageModel> ProgressUpdated { get; } = new Notification<ProgressUserMessageModel>("ProgressUpdated");

        /// <summary>Notification that a progress is completed</summary>
        private Notification<ProgressUserMessageModel> ProgressCompleted { get; } = new Notification<ProgressUserMessageModel>("ProgressCompleted");

        /// <summary>Notification that progress cancellation was requested</summary>
        private Notification<ProgressUserMessageModel> CancelProgressRequested { get; } = new Notification<ProgressUserMessageModel>("CancelProgressRequested");

        /// <summary>Notification that a progress input is provided</summary>
        private Notification<InputUserMessageModel> InputProvided { get; } = new Notification<InputUserMessageModel>("InputProvided");

        #region Model Collections

        /// <summary>the currently messages added</summary>
        private Dictionary<string, UserMessageModel> UserMessageModels { get; } = new Dictionary<string, UserMessageModel>();
        
        #endregion Model Collections

        #endregion Private properties

        #region Constructors & Destructors

        /// <summary>
        /// Class constructor
        /// </summary>
        public UserMessages(IDisposeStack disposeStack, IDispatcher dispatcherForNotifications)
            : base(disposeStack)
        {
            // Every notification in this class is raised through this dispatcher's Raise method
            // rather than directly.
            DispatcherForNotifications = dispatcherForNotifications;
        }

        #endregion Constructors & Destructors

        #region Private methods

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate key. PostMessage is the only
        /// caller, and each Post method creates a new GUID Id.
        /// </summary>
        private void AddMessage(UserMessageModel userMessage)
        {
            UserMessageModels.Add(userMessage.Id, userMessage);
        }

        /// <summary>
        /// Precondition: the message stored under the Id must be of type T, because the direct cast
        /// throws InvalidCastException otherwise. An unknown Id, never posted or already removed,
        /// yields Empty&lt;T&gt;.Instance. Callers detect it through IsEmpty instead of checking
        /// for null.
        /// </summary>
        private T GetMessage<T>(string id)
            where T : UserMessageModel, new()
        {
            if (UserMessageModels.TryGetValue(id, out var userMessageModel))
            {
                return (T)userMessageModel;
            }

            return Empty<T>.Instance;
        }

        /// <summary>
        /// Removing an Id that is not present does nothing, since Dictionary.Remove then just
        /// returns false.
        /// </summary>
        private void RemoveMessage(string id)
        {
            UserMessageModels.Remove(id);
        }

        /// <summary>
        /// The message is stored before UserMessageAdded is raised, so a handler of that
        /// notification can already find it by Id, for example to confirm or update it. The same
        /// instance is returned, so the caller's reference and the stored entry are one object.
        /// Later changes made through Id lookups show up on the caller's reference.
        /// </summary>
        private T PostMessage<T>(T userMessage)
            where T : UserMessageModel
        {
            AddMessage(userMessage);
            
            DispatcherForNotifications.Raise(UserMessageAdded,  userMessage);

            return userMessage;
        }
        #endregion Private methods

        #region IUserMessages

        /// <summary>Notifications</summary>
        INotification<UserMessageModel> IUserMessagesNotifications.UserMessageAdded => UserMessageAdded;

        /// <summary>Notification that a user message confirmed</summary>
        INotification<(UserMessageModel, UserMessageConfirmedResult)> IUserMessagesNotifications.UserMessageConfirmed => UserMessageConfirmed;

        /// <summary>Notification that a progress message has been updated</summary>
        INotification<ProgressUserMessageModel> IUserMessagesNotifications.ProgressUpdated => ProgressUpdated;

        /// <summary>Notification that a progress message has been completed</summary>
        INotification<ProgressUserMessageModel> IUserMessagesNotifications.ProgressCompleted => ProgressCompleted;

        /// <summary>Notification that progress cancellation was requested</summary>
        INotification<ProgressUserMessageModel> IUserMessagesNotifications.CancelProgressRequested => CancelProgressRequested;

        /// <summary>Notification that a progress input is provided</summary>
        INotification<InputUserMessageModel> IUserMessagesNotifications.InputProvided => InputProvided;


        /// <summary>Notifications</summary>
        IUserMessagesNotifications IUserMessages.Notifications => this;

        /// <summary>
        /// Plain messages are the only kind posted with IsHistoryEnabled set to true. No method
        /// here removes a plain message, so it stays in the dictionary once posted.
        /// </summary>
        UserMessageModel IUserMessages.PostUserMessage(
            UserMessageType userMessageType,
            string source,
            string context,
            string target,
            string message,
            string[] arguments)
        {
            var userMessageMessage = new UserMessageModel
            {
                Id = global::System.Guid.NewGuid().ToString(),
                TimestampInUTC = HighResolutionDateTime.NowInUTC,
                Type = userMessageType,
                Source = source,
                Context = context,
                Target = target,
                Message = message,
                MessageArguments = arguments,
                IsHistoryEnabled = true,
            };
            return PostMessage(userMessageMessage);
        }

        /// <summary>
        /// Confirmable messages carry a description besides the message, and they stay stored until
        /// ConfirmUserMessage is called with their Id.
        /// </summary>
        ConfirmableUserMessageModel IUserMessages.PostConfirmableUserMessage(
            UserMessageType userMessageType,
            string source,
            string context,
            string target,
            string description,
            string message,
            string[] arguments)
        {
            var confirmableUserMessage = new ConfirmableUserMessageModel
            {
                Id = global::System.Guid.NewGuid().ToString(),
                TimestampInUTC = HighResolutionDateTime.NowInUTC,
                Type = userMessageType,
                Source = source,
                Context = context,
                Target = target,
                Description = description,
                Message = message,
                MessageArguments = arguments,
                IsHistoryEnabled = false,
            };
            return PostMessage(confirmableUserMessage);
        }

        /// <summary>
        /// Progress messages always get UserMessageType.Progress and no message arguments. The
        /// indeterminate and cancelable flags are copied into the model, where the progress dialog
        /// reads them.
        /// </summary>
        ProgressUserMessageModel IUserMessages.PostProgress(
            string source,
            string context,
            string target,
            string description,
            string message,
            bool isIndeterminate,
            bool isCancelable)
        {
            var progressUserMessage = new ProgressUserMessageModel
            {
                Id = global::System.Guid.NewGuid().ToString(),
                TimestampInUTC = HighResolutionDateTime.NowInUTC,
                Type = UserMessageType.Progress,
                Source = source,
                Context = context,
                Target = target,
                Description = description,
                Message = message,
                IsHistoryEnabled = false,

                IsIndeterminate = isIndeterminate,
                IsCancelable = isCancelable,
            };
            return PostMessage(progressUserMessage);
        }

        /// <summary>
        /// Input requests always get UserMessageType.Input. The lastUsedValues list is stored as
        /// the same reference, not copied.
        /// </summary>
        InputUserMessageModel IUserMessages.RequestInput(
            string source,
            string context,
            string target,
            string description,
            string inputLabel,
            string inputDefaultValue,
            IList<string> lastUsedValues)
        {
            var inputUserMessage = new InputUserMessageModel
            {
                Id = global::System.Guid.NewGuid().ToString(),
                TimestampInUTC = HighResolutionDateTime.NowInUTC,
                Type = UserMessageType.Input,
                Source = source,
                Context = context,
                Target = target,
                Description = description,
                InputLabel = inputLabel,
                InputDefaultValue = inputDefaultValue,
                LastUsedValues = lastUsedValues,
                IsHistoryEnabled = false,
            };
            return PostMessage(inputUserMessage);
        }

        /// <summary>
        /// Lookup goes by the Id of the passed model, so any model object with the same Id works.
        /// The stored instance, not the argument, is completed and sent with the notification.
        /// </summary>
        void IUserMessages.ConfirmUserMessage(
            UserMessageModel userMessageModel,
            UserMessageConfirmedResult result)
        {
            var confirmableUserMessage = GetMessage<ConfirmableUserMessageModel>(userMessageModel.Id);
            if (confirmableUserMessage.IsEmpty)
            {
                return;
            }
            // The model is completed before the notification is raised and removed afterwards, so
            // handlers see it completed. Because removal comes last, a second confirmation of the
            // same Id finds nothing and returns without raising again.
            confirmableUserMessage.Complete(result);            

            DispatcherForNotifications.Raise(UserMessageConfirmed, (confirmableUserMessage, result));

            RemoveMessage(userMessageModel.Id);
        }

        /// <summary>
        /// Progress is written onto the stored instance and then announced. The entry is kept, so
        /// updates can repeat until CompleteProgress removes it, and an update after that is
        /// dropped. No range check is made, so any ushort from 0 to 65535 is stored as given.
        /// </summary>
        void IUserMessages.UpdateProgress(
            ProgressUserMessageModel progressUserMessageModel,
            ushort progress)
        {
            var progressUserMessage = GetMessage<ProgressUserMessageModel>(progressUserMessageModel.Id);
            if (progressUserMessage.IsEmpty)
            {
                return;
            }

            progressUserMessage.Progress = progress;

            DispatcherForNotifications.Raise(ProgressUpdated, progressUserMessage);
        }

        void IUserMessages.CompleteProgress(
            ProgressUserMessageModel progressUserMessageModel)
        {
            var progressUserMessage = GetMessage<ProgressUserMessageModel>(progressUserMessageModel.Id);
            if (progressUserMessage.IsEmpty)
            {
                return;
            }

            // IsCompleted is set before ProgressCompleted is raised, and the entry is removed only
            // afterwards. Handlers therefore see the finished state, while later UpdateProgress or
            // CancelProgress calls for this Id are ignored.
            progressUserMessage.IsCompleted = true;

            DispatcherForNotifications.Raise(ProgressCompleted, progressUserMessage);
            RemoveMessage(progressUserMessageModel.Id);
        }

        void IUserMessages.CancelProgress(
            ProgressUserMessageModel progressUserMessageModel)
        {
            var progressUserMessage = GetMessage<ProgressUserMessageModel>(progressUserMessageModel.Id);
            if (progressUserMessage.IsEmpty)
            {
                return;
            }

            // Cancellation is only announced: the entry is neither marked nor removed. Each call
            // raises CancelProgressRequested again, and only CompleteProgress removes the entry.
            DispatcherForNotifications.Raise(CancelProgressRequested, progressUserMessage);
        }

        void IUserMessages.ProvideInput(
            InputUserMessageModel inputUserMessageModel,
            bool confirmed,
            string inputValue)
        {
            var inputUserMessage = GetMessage<InputUserMessageModel>(inputUserMessageModel.Id);
            if (inputUserMessage.IsEmpty)
            {
                return;
            }
            // Unlike confirmation, providing input keeps the entry stored. Calling again with the
            // same Id completes the stored model again and raises InputProvided again.
            inputUserMessage.Complete(confirmed, inputValue);

            DispatcherForNotifications.Raise(InputProvided, inputUserMessage);
        }

        #endregion IUserMessages
    }
}
