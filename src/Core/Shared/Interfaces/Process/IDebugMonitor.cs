namespace Core.Shared.Interfaces.Process
{
    /// <summary>
    /// Captures the debug output of every process while started.
    /// </summary>
    public interface IDebugMonitor
    {
        IDebugMonitorNotifications Notifications { get; }
        void Start();
        void Stop();
    }
}
