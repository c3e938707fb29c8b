namespace Core.Shared.Interfaces.UserMessageService.Models
{
    /// <summary>
    /// The user's answer to a confirmable message: Ok for an acknowledged message, Yes or No for a
    /// question, Cancel when it was dismissed; None while unanswered.
    /// </summary>
    public enum UserMessageConfirmedResult
    {
        None,
        Ok,
        Cancel,
        Yes,
        No
    }
}
