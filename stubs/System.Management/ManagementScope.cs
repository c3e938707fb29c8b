// Stand-in for WMI (System.Management) where the Windows management service is missing: the
// namespace a query would run in.

namespace System.Management
{
    /// <summary>
    /// The WMI namespace, such as root\CIMV2, that a watcher connects to.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }
}
