// Stand-in for WMI (System.Management) where the Windows management service is missing: an event
// watcher that starts and stops and never raises an event.

namespace System.Management
{
    /// <summary>
    /// Watches for the events an event query names; here no event ever arrives.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        public ManagementEventWatcher(WqlEventQuery query)
        {
        }

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
        }

#pragma warning disable CS0067 // Never raised: no management service sends events here.
        public event EventArrivedEventHandler EventArrived;
#pragma warning restore CS0067

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }
}
