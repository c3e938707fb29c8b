// Stand-in for WMI (System.Management) where the Windows management service is missing: a query
// that finds no objects.

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query; here every query returns no objects.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection();

        public void Dispose()
        {
        }
    }
}
