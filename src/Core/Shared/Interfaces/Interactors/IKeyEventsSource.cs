namespace Core.Shared.Interfaces.Interactors
{
    /// <summary>
    /// Where the application's key events arrive; the host supplies it (GlobalShortcut.KeyEvents).
    /// </summary>
    public interface IKeyEventsSource
    {
    }
}
