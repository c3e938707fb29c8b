// Stand-in for WMI (System.Management) where the Windows management service is missing: the
// arguments of an event that never arrives.

namespace System.Management
{
    /// <summary>
    /// The event a ManagementEventWatcher received.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs
    {
    }
}
