/*
 * Queue item that runs a function and keeps its return value in Result, for the invoking thread to
 * read after the item has run.
 */
using System;
using System.Threading;
using Core.Shared.Interfaces.Dispatchers;

namespace Core.Shared.Utilities.Dispatchers
{
    public sealed class FunctionDispatcherItem<TResult> : DispatcherItem
    {
        public Func<TResult> Function { get; }

        public TResult? Result { get; private set; }

        public FunctionDispatcherItem(Func<TResult> function, DispatcherPriority priority = DispatcherPriority.Medium, string? context = null, bool isPost = false, ManualResetEventSlim? invokedEvent = null)
            : base(priority, context, isPost, invokedEvent)
        {
            Function = function;
        }

        protected override void InvokeConcrete()
        {
            // If the function throws, Result keeps its default and the base class records the
            // error.
            Result = Function();
        }
    }
}
