/*
 * Adapts Stack to the dispatcher queue interface, so the most recently queued item of a priority
 * runs first.
 */
using System.Collections.Generic;
using Core.Shared.Utilities.Interfaces.Dispatchers;

namespace Core.Shared.Utilities.Dispatchers
{
    public sealed class DispatcherStack : Stack<DispatcherItem>, IDispatcherQueue
    {
        void IDispatcherQueue.Enqueue(DispatcherItem item) => Push(item);
        DispatcherItem IDispatcherQueue.Dequeue() => Pop();
    }
}
