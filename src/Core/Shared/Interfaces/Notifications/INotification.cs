using System;

namespace Core.Shared.Interfaces.Notifications
{
    /// <summary>
    /// The subscriber's side of a notification.
    /// </summary>
    public interface INotification<TArgument>
    {
        Guid Subscribe(Action<TArgument> handler);
        void UnSubscribe(Guid subscriptionId);
    }
}
