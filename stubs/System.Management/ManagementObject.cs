// Stand-in for WMI (System.Management) where the Windows management service is missing: a
// management object and the objects related to it, of which there are none.

namespace System.Management
{
    /// <summary>
    /// A WMI object that can be followed to the objects of another class related to it.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObjectCollection GetRelated(string relatedClass) => new ManagementObjectCollection();
    }
}
