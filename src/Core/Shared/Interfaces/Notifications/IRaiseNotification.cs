using System;

namespace Core.Shared.Interfaces.Notifications
{
    /// <summary>
    /// The publisher's side of a notification; stopRaise is asked before each further handler.
    /// </summary>
    public interface IRaiseNotification<TArgument>
    {
        bool HasSubscribers { get; }
        void Raise(TArgument argument, Func<bool> stopRaise);
    }
}
