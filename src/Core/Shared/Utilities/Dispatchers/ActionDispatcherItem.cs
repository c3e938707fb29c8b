/*
 * Wraps a parameterless delegate as a queue item; the base class handles cancellation, error
 * capture and signalling, and InvokeConcrete only runs the delegate.
 */
using System;
using System.Threading;
using Core.Shared.Interfaces.Dispatchers;

namespace Core.Shared.Utilities.Dispatchers
{
    public sealed class ActionDispatcherItem : DispatcherItem
    {
        public Action Action { get; }

        public ActionDispatcherItem(Action action, DispatcherPriority priority = DispatcherPriority.Medium, string? context = null, bool isPost = false, ManualResetEventSlim? invokedEvent = null)
            : base(priority, context, isPost, invokedEvent)
        {
            Action = action;
        }

        protected override void InvokeConcrete()
        {
            Action();
        }
    }
}
