using System;

namespace Core.Shared.Interfaces.Dispose
{
    /// <summary>
    /// Disposes what was pushed on it in reverse order.
    /// </summary>
    public interface IDisposeStack
    {
        T Push<T>(T disposable) where T : class, IDisposable;
        T Push<T>(T instance, Action<T> actionOnDispose);
        void DisposeItem(IDisposable disposable);
        void DisposeAll();
    }
}
