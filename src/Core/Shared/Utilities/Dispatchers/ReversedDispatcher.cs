/*
 * A dispatcher whose per-priority queues are stacks, so within one priority the newest queued item
 * runs first; all other behaviour comes from the base dispatcher.
 */
using System.Threading;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.Dispatchers
{
    public class ReversedDispatcher : DispatcherBase<DispatcherStack>
    {
        public ReversedDispatcher(IDisposeStack disposeStack, string id, string name, ApartmentState apartmentState = ApartmentState.MTA, bool hidden = false, bool disallowInvokes = false)
            : base(disposeStack, id, name, apartmentState, hidden, disallowInvokes)
        {
        }
    }
}
