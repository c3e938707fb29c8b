/*
 * Adapts Queue to the dispatcher queue interface, so items of one priority run first-in,
 * first-out.
 */
using System.Collections.Generic;
using Core.Shared.Utilities.Interfaces.Dispatchers;

namespace Core.Shared.Utilities.Dispatchers
{
    public sealed class DispatcherQueue : Queue<DispatcherItem>, IDispatcherQueue
    {
        void IDispatcherQueue.Enqueue(DispatcherItem item) => Enqueue(item);
        DispatcherItem IDispatcherQueue.Dequeue() => Dequeue();
    }
}
