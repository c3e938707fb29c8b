namespace Core.Shared.Interfaces.UserMessageService
{
    /// <summary>
    /// Names of the parties a user message is addressed to.
    /// </summary>
    public static class Participants
    {
        public const string Me = "Me";
    }
}
