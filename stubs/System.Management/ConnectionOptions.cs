// Stand-in for WMI (System.Management) where the Windows management service is missing: the
// options of a connection that is never made.

namespace System.Management
{
    /// <summary>
    /// How to connect to a WMI namespace.
    /// </summary>
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }
}
