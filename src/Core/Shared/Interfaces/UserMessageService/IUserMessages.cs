/*
 * Each post method returns a model of the matching kind; the caller keeps it, and the presenting
 * side passes it back to the confirm, progress or input methods with the user's answer.
 * Notifications carries each post and answer to subscribers.
 */
using System.Collections.Generic;
using Core.Shared.Interfaces.UserMessageService.Models;

namespace Core.Shared.Interfaces.UserMessageService
{
    /// <summary>
    /// Posts messages, questions, progress and input requests for the user, and takes the
    /// answers back from whoever presents them.
    /// </summary>
    public interface IUserMessages
    {
        IUserMessagesNotifications Notifications { get; }

        UserMessageModel PostUserMessage(UserMessageType userMessageType, string source, string context, string target,
            string message, string[] arguments);

        ConfirmableUserMessageModel PostConfirmableUserMessage(UserMessageType userMessageType, string source, string context, string target,
            string description, string message, string[] arguments);

        ProgressUserMessageModel PostProgress(string source, string context, string target, string description, string message,
            bool isIndeterminate, bool isCancelable);

        InputUserMessageModel RequestInput(string source, string context, string target, string description, string inputLabel,
            string inputDefaultValue, IList<string> lastUsedValues);

        /// <summary>
        /// Takes the base model type, so it accepts whichever model a post method returned.
        /// </summary>
        void ConfirmUserMessage(UserMessageModel userMessageModel, UserMessageConfirmedResult result);
        /// <summary>
        /// Progress is a percentage, so meaningful values run from 0 to 100 even though ushort
        /// allows more.
        /// </summary>
        void UpdateProgress(ProgressUserMessageModel progressUserMessageModel, ushort progress);
        void CompleteProgress(ProgressUserMessageModel progressUserMessageModel);
        void CancelProgress(ProgressUserMessageModel progressUserMessageModel);
        void ProvideInput(InputUserMessageModel inputUserMessageModel, bool confirmed, string inputValue);
    }
}
