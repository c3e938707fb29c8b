// Stand-in for WMI (System.Management) where the Windows management service is missing: the
// handler of an event that never arrives.

namespace System.Management
{
    /// <summary>
    /// Handles an event that a ManagementEventWatcher received.
    /// </summary>
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);
}
