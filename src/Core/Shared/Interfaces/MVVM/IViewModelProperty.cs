using Core.Shared.Interfaces.Notifications;

namespace Core.Shared.Interfaces.MVVM
{
    /// <summary>
    /// A property of a view model that raises ValueChanged with the new value on every change.
    /// </summary>
    public interface IViewModelProperty<T> : IProperty<T>
    {
        INotification<T> ValueChanged { get; }
    }
}
