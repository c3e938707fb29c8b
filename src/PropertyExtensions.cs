using System;
using System.ComponentModel;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Interfaces.MVVM;
using System.Threading.Tasks;
using Core.Shared.Utilities.MVVM;

public static class PropertyExtensions
{
    /// <summary>
    /// Subscribes to the PropertyChanged event.
    /// The subscription is pushed on the DisposeStack and disposed on its Dispose (which occurs in reversed order).
    /// </summary>
    /// <typeparam name="T">The type a property changes value of.</typeparam>
    /// <param name="publisher">Publishes property changes.</param>
    /// <param name="disposeStack">Stacks actions to perform in reversed order. Is the concept for the Dispose pattern.</param>
    /// <param name="propertyName">The property to monitor for changes.</param>
    /// <param name="action">The action to perform after the property change occurred.</param>
    public static void AssociatePropertyChanged<T>(this T publisher, IDisposeStack disposeStack, string propertyName, Action<T> action) where T : INotifyPropertyChanged =>
        disposeStack.Push(new DisposablePropertySubscription<T>(publisher, propertyName, action));

    /// <summary>
    /// An empty property name subscribes to every property change, and the async callback runs for
    /// each of them.
    /// </summary>
    public static void AssociateAllPropertiesChanged<T>(this T publisher, IDisposeStack disposeStack, Func<T, Task> task) where T : INotifyPropertyChanged =>
        disposeStack.Push(new DisposablePropertySubscription<T>(publisher, string.Empty, task));

    /// <summary>
    /// Subscribes to the PropertyChanged event.
    /// </summary>
    /// <typeparam name="T">The type a property changes value of.</typeparam>
    /// <param name="publisher">Publishes property changes.</param>
    /// <param name="propertyName">The property to monitor for changes.</param>
    /// <param name="action">The action to perform after the property change occurred.</param>
    ///<returns>A '<see cref="DisposablePropertySubscription{T}" />' requiring disposal for unregistering from the event.</returns>
    public static IDisposable AssociatePropertyChanged<T>(this T publisher, string propertyName, Action<T> action) where T : INotifyPropertyChanged =>
        new DisposablePropertySubscription<T>(publisher, propertyName, action);

    /// <summary>
    /// The wrapper is built with the dispose stack, so its subscription to the publisher ends when
    /// that stack is disposed.
    /// </summary>
    public static IViewModelProperty<T> WrapViewModelProperty<T>(
                    this INotifyPropertyChanged publisher, 
                    IDisposeStack disposeStack, 
                    string propertyName, 
                    Func<T> getMethod = null,
                    Action<T> setMethod = null
                    ) => new ViewModelProperty<T>(disposeStack, publisher, propertyName, getMethod, setMethod);
}
