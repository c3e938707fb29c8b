/*
 * Disposes an object only when it implements IDisposable and returns whether it did. One overload
 * hands the object to an IDisposeStack's DisposeItem, and the other calls Dispose directly.
 */
using System;
using Core.Shared.Interfaces.Dispose;

public static class DisposeUtils
{
    public static bool TryDispose(this IDisposeStack disposeStack, object instance)
    {
        // A null instance fails the pattern test and returns false.
        if (!(instance is IDisposable disposable))
            return false;

        disposeStack.DisposeItem(disposable);
        return true;
    }

    public static bool TryDispose<T>(this T instance) where T : class
    {
        if (!(instance is IDisposable disposable))
            return false;

        disposable.Dispose();
        return true;
    }
}
