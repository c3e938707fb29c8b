namespace Core.Shared.Interfaces.Snapshot
{
    /// <summary>
    /// Takes screenshots; the host supplies it (GlobalShortcut.Screenshot).
    /// </summary>
    public interface IScreenshot
    {
    }
}
