/*
 * Keeps a handler table keyed by a fresh Guid per subscription and calls every handler with one
 * argument when raised. The table is guarded by locking on itself. Handlers run outside the lock
 * on a copied array, and derived classes decide through CallHandler how each handler is invoked.
 */
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Interfaces.UserMessageService.Models;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.MVVM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Shared.Utilities.Notifications
{
    public abstract class NotificationBase<TArgument> : Empty
    {
        #region Private

        private Dictionary<Guid, Action<TArgument>> Subscribers { get; } = new Dictionary<Guid, Action<TArgument>>();

        /// <summary>
        /// nameof yields just "NotificationBase", so every TArgument logs under that one name.
        /// </summary>
        private static Core.Shared.Interfaces.Log.ILog Log { get; } = LogFactory.GetLog(nameof(NotificationBase<object>));

        #endregion

        #region Construction

        protected NotificationBase()
        {
        }

        #endregion

        #region Public

        protected abstract void CallHandler(Action<TArgument> handler, Guid subscriptionId, TArgument argument);

        public string Name { get; protected set; }

        protected bool HasSubscribers
        {
            get
            {
                lock (Subscribers)
                {
                    return Subscribers.Any();
                }
            }
        }

        protected void InternalRaise(Func<bool> stopRaise, TArgument argument)
        {
            // need a snapshot, since handlers are allowed to unsubscribe themselves
            KeyValuePair<Guid, Action<TArgument>>[] snapShot;
            lock (Subscribers)
            {
                snapShot = Subscribers.ToArray();
            }

            // Handlers added or removed during this pass do not change the set called. Removed
            // ones still run if they were in the copy, and new ones wait for the next raise.
            foreach (KeyValuePair<Guid, Action<TArgument>> subscription in snapShot)
            {
                try
                {
                    CallHandler(subscription.Value, subscription.Key, argument);
                    // stopRaise is asked only after a handler returns normally. When a handler
                    // throws, the exception is logged and the loop moves on without asking.
                    if (stopRaise())
                    {
                        break;
                    }
                }
                catch (Exception exception)
                {
                    Log.WriteWarning($"A call to a notification handler for {Name} resulted in an exception");
                    Log.WriteWarning(exception.ToString());
                }
            }
        }

        protected Guid InternalSubscribe(Action<TArgument> handler)
        {
            // A new id per call means the same delegate subscribed twice gets two entries and runs
            // twice per raise.
            Guid subscriptionId = Guid.NewGuid();

            lock (Subscribers)
            {
                Subscribers.Add(subscriptionId, handler);
            }

            return subscriptionId;
        }

        protected void InternalUnSubscribe(Guid subscriptionId)
        {
            lock (Subscribers)
            {
                Subscribers.Remove(subscriptionId);
            }
        }

        #endregion
    }
}
