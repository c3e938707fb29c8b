namespace Core.Shared.Interfaces.UserMessageService.Models
{
    /// <summary>
    /// The kind of a user message, which decides how it is presented and answered.
    /// </summary>
    public enum UserMessageType
    {
        Informational,
        Warning,
        Error,
        InformationalNotification,
        WarningNotification,
        ErrorNotification,
        InformationalWithConfirmation,
        WarningWithConfirmation,
        ErrorWithConfirmation,
        YesNo,
        Progress,
        Input
    }
}
