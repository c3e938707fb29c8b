/*
 * Returns a disposable BeginEnd built from a new DebugLog and the given message.
 */
using System;
using Core.Shared.Utilities.Log;

namespace Core.Shared.Utilities.Process;

public static class DebugEx
{
    public static IDisposable WriteBeginWithEnd(string message)
    {
        return new BeginEnd(new DebugLog(), message);
    }
}
