namespace Core.Shared.Interfaces.Notifications
{
    /// <summary>
    /// The argument of a notification that carries no data.
    /// </summary>
    public sealed class NoArgument
    {
        public static NoArgument Instance { get; } = new();

        private NoArgument()
        {
        }
    }
}
