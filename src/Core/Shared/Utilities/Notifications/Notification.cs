/*
 * Concrete notification channel: subscribing, unsubscribing and raising are reached only through
 * the explicitly implemented INotification and IRaiseNotification interfaces, which
 * NotificationItf and RaiseNotificationItf expose. Every entry point, and each handler call during
 * a raise, returns early while IsEmpty is true, so an empty instance never stores or calls
 * handlers.
 */
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Interfaces.UserMessageService.Models;
using System;
using Core.Shared.Utilities.MVVM;

namespace Core.Shared.Utilities.Notifications
{
    public sealed class Notification<TArgument> : NotificationBase<TArgument>, INotification<TArgument>, IRaiseNotification<TArgument>
    {
        #region Construction

        public Notification()
        {
            // This default name appears in the warning logged when a handler throws.
            Name = "<empty>";
        }

        public Notification(string name)
        {
            Name = name;
        }

        #endregion

        #region Public

        public INotification<TArgument> NotificationItf => this;

        public IRaiseNotification<TArgument> RaiseNotificationItf => this;

        #endregion

        protected override void CallHandler(Action<TArgument> handler, Guid subscriptionId, TArgument argument)
        {
            if (IsEmpty)
            {
                return;
            }

            handler(argument);
        }

        bool IRaiseNotification<TArgument>.HasSubscribers => HasSubscribers;

        void IRaiseNotification<TArgument>.Raise(TArgument argument, Func<bool> stopRaise)
        {
            if (IsEmpty)
            {
                return;
            }

            InternalRaise(stopRaise, argument);
        }

        Guid INotification<TArgument>.Subscribe(Action<TArgument> handler)
        {
            // Guid.Empty here means nothing was stored; unsubscribing it later removes nothing.
            return IsEmpty ? Guid.Empty : InternalSubscribe(handler);
        }

        void INotification<TArgument>.UnSubscribe(Guid subscriptionId)
        {
            if (IsEmpty)
            {
                return;
            }

            InternalUnSubscribe(subscriptionId);
        }
    }
}
