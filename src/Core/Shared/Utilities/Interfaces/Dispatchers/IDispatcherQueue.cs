/*
 * Queue contract for DispatcherItem values that exposes its count and can also be enumerated.
 */
using System.Collections.Generic;
using Core.Shared.Utilities.Dispatchers;

namespace Core.Shared.Utilities.Interfaces.Dispatchers;

public interface IDispatcherQueue : IEnumerable<DispatcherItem>
{
    int Count { get; }
    
    void Enqueue(DispatcherItem item);
    
    DispatcherItem Dequeue();
}
