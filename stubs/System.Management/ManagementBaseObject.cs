// Stand-in for WMI (System.Management) where the Windows management service is missing: a
// management object with named values. The stand-in never makes any, so nothing reads one.

namespace System.Management
{
    /// <summary>
    /// A WMI object, whose values are read by property name.
    /// </summary>
    public class ManagementBaseObject
    {
        public object this[string propertyName] => null;
    }
}
