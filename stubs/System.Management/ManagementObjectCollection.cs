// Stand-in for WMI (System.Management) where the Windows management service is missing: the
// result of a query, always empty.

using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// The objects a query or a relation returns: here none.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        public IEnumerator<ManagementBaseObject> GetEnumerator() => Enumerable.Empty<ManagementBaseObject>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }
}
