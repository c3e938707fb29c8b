using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Utilities.Dispose;
using System;
using Core.Shared.Utilities.Lambdas;

namespace Core.Shared.Utilities
{
    /// <summary>
    /// Provides notification extension methods.
    /// </summary>
    public static class NotificationExtensions
    {
        /// <summary>
        /// Represents the default priority to apply when using a dispatcher.
        /// </summary>
        public const DispatcherPriority DefaultPriority = DispatcherPriority.Normal;

        /// <summary>
        /// Raises the specified notification.
        /// </summary>
        /// <param name="notification">The notification.</param>
        public static void Raise(this IRaiseNotification<NoArgument> notification)
        {
            // The stop function always returns false, so every subscriber is raised.
            notification.Raise(NoArgument.Instance, () => false);
        }

        /// <summary>
        /// Raises the specified notification.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="stopRaise">The function to determine whether the event raising should stop.</param>
        public static void Raise(
            this IRaiseNotification<NoArgument> notification,
            Func<bool> stopRaise)
        {
            notification.Raise(NoArgument.Instance, stopRaise);
        }

        /// <summary>
        /// Raises the specified notification.
        /// </summary>
        /// <param name="dispatcher">The dispatcher to use to execute the notification.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="priority">The priority.</param>
        public static void Raise(
            this IDispatcher dispatcher,
            IRaiseNotification<NoArgument> notification,
            DispatcherPriority priority = DefaultPriority)
        {
            // The notification is queued on the dispatcher and raised later on its thread. This
            // method returns before any handlers have run.
            dispatcher.Post(() => notification.Raise(NoArgument.Instance, FunctionPresets.NoStop), priority);
        }

        /// <summary>
        /// Raises the specified notification.
        /// </summary>
        /// <typeparam name="TArgument">Type for the notification argument.</typeparam>
        /// <param name="dispatcher">The dispatcher to use to execute the notification.</param>
        /// <param name="notification">The notification.</param>
        /// <param name="argument">The argument object.</param>
        /// <param name="priority">The priority.</param>
        public static void Raise<TArgument>(
            this IDispatcher dispatcher,
            IRaiseNotification<TArgument> notification,
            TArgument argument,
            DispatcherPriority priority = DefaultPriority)
        {
            // The argument is captured when the call is made and passed unchanged when the
            // dispatcher runs the notification.
            dispatcher.Post(() => notification.Raise(argument, FunctionPresets.NoStop), priority);
        }

        /// <summary>
        /// Associates a notification to the specified disposable.
        /// </summary>
        /// <typeparam name="TArgument">Type for the notification argument.</typeparam>
        /// <param name="notification">The notification.</param>
        /// <param name="disposeStack">The dispose to associate the subscription to.</param>
        /// <param name="handler">Sets the handler.</param>
        public static void Associate<TArgument>(
            this INotification<TArgument> notification,
            IDisposeStack disposeStack,
            Action<TArgument> handler)
        {
            // Subscribing happens inside DisposableFunction, and the subscription Guid it returns
            // is passed to UnSubscribe on disposal. Once pushed, the subscription lives until the
            // dispose stack is disposed.
            disposeStack.Push(new DisposableFunction<Guid>(() => notification.Subscribe(handler), notification.UnSubscribe));
        }

        /// <summary>
        /// Associates the specified disposable.
        /// </summary>
        /// <typeparam name="TArgument">Type for the notification argument.</typeparam>
        /// <param name="notification">The notification.</param>
        /// <param name="handler">Sets the handler.</param>
        /// <returns>The disposable subscription.</returns>
        public static IDisposable Associate<TArgument>(
            this INotification<TArgument> notification,
            Action<TArgument> handler)
        {
            // The caller owns the returned disposable and must dispose it to unsubscribe. If it is
            // never disposed, the handler stays attached.
            return new DisposableFunction<Guid>(() => notification.Subscribe(handler), notification.UnSubscribe);
        }

        /// <summary>
        /// Associates a notification to the specified disposable.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="disposeStack">The dispose to associate the subscription to.</param>
        /// <param name="handler">Sets the handler.</param>
        public static void Associate(
            this INotification<NoArgument> notification,
            IDisposeStack disposeStack,
            Action handler)
        {
            // The no-argument handler is wrapped in a lambda that ignores the NoArgument value.
            // Because each wrapper is a new delegate, the Guid is the only handle for removing it.
            disposeStack.Push(new DisposableFunction<Guid>(() => notification.Subscribe(_ => handler()), notification.UnSubscribe));
        }

        /// <summary>
        /// Associates the specified disposable.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="handler">Sets the handler.</param>
        /// <returns>The disposable subscription.</returns>
        public static IDisposable Associate(
            this INotification<NoArgument> notification,
            Action handler)
        {
            return new DisposableFunction<Guid>(() => notification.Subscribe(_ => handler()), notification.UnSubscribe);
        }
    }
}
