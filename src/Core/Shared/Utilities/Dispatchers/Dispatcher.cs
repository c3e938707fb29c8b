/*
 * Declares Dispatcher as DispatcherBase closed over DispatcherQueue and passes each constructor
 * argument straight through. The apartment state defaults to MTA and both flags default to false.
 */
using System.Threading;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.Dispatchers;

public class Dispatcher(
    IDisposeStack                 disposeStack,
    string                        id,
    string                        name,
    ApartmentState                apartmentState   = ApartmentState.MTA,
    bool                          hidden           = false,
    bool                          disallowInvokes  = false) : DispatcherBase<DispatcherQueue>(disposeStack, id, name, apartmentState, hidden, disallowInvokes);
