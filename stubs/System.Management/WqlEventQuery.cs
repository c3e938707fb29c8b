// Stand-in for WMI (System.Management) where the Windows management service is missing: an event
// query, kept but never run.

namespace System.Management
{
    /// <summary>
    /// A WQL event query: the event class, how often to poll, and the condition.
    /// </summary>
    public class WqlEventQuery
    {
        public WqlEventQuery()
        {
        }

        public WqlEventQuery(string queryOrEventClassName)
        {
        }

        public string EventClassName { get; set; }

        public TimeSpan WithinInterval { get; set; }

        public string Condition { get; set; }
    }
}
