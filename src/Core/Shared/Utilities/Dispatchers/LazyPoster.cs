using System;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.MVVM;

namespace Core.Shared.Utilities.Dispatchers
{
    /// <summary>
    /// Batches actions and posts them once postAfterNrOfActions is reached or after a timeout.
    /// </summary>
    public sealed class LazyPoster : SimpleLazyPoster
    {
        /// <summary>
        /// Default, the poster will post after a default time out
        /// </summary>
        public LazyPoster(IDisposeStack disposeStack, IDispatcher dispatcherToPostOn, DispatcherPriority postPriority, int postAfterNrOfActions, TimeSpan postAfterTimeOut, string context) : base(disposeStack, dispatcherToPostOn, postPriority, postAfterNrOfActions, context)
        {
            // A zero timeout means the 200 ms default.
            PostAfterTimeOut = postAfterTimeOut.IsZero() ? TwoHundredMs : postAfterTimeOut;

            PostCurrentActionsAction = DeferredAction.Create(DisposeStack, PostCurrentActions);

            // Flushes remaining actions on dispose so nothing added is lost.
            DisposeStack.Push(new DisposableAction(Flush));
        }

        /// <summary>
        /// Source dispatcher is used when you want to use the LazyPoster instance on one thread and flush/dispose on another.
        /// The source dispatcher can be the dispatcher on which you use this poster, the second (flush/dispose) dispatcher can be supplied in the <see cref="dispatcherToPostOn"/>.
        /// The PostAfterTimeOut functionality will use a DeferredDispatcherAction.
        /// </summary>
        public LazyPoster(IDisposeStack disposeStack, IDispatcher sourceDispatcher, IDispatcher dispatcherToPostOn, DispatcherPriority postPriority, int postAfterNrOfActions, TimeSpan postAfterTimeOut, string context) : base(disposeStack, dispatcherToPostOn, postPriority, postAfterNrOfActions, context)
        {
            SourceDispatcher = sourceDispatcher;
            PostAfterTimeOut = postAfterTimeOut.IsZero() ? TwoHundredMs : postAfterTimeOut;

            PostCurrentActionsAction = DeferredDispatcherAction.Create(DisposeStack, SourceDispatcher, PostCurrentActions, postPriority);

            // The flush on dispose is routed to the source dispatcher, since Flush checks that
            // thread.
            DisposeStack.Push(new DisposableAction(() => SourceDispatcher.Invoke(Flush)));
        }

        private IDeferredAction PostCurrentActionsAction { get; }
        private IDispatcher? SourceDispatcher { get; }
        private TimeSpan PostAfterTimeOut { get; }

        private bool Deferred { get; set; }

        private TimeSpan TwoHundredMs { get; } = TimeSpan.FromMilliseconds(200);

        public override bool Add(Action postAction)
        {
            SourceDispatcher?.ThrowWhenIAmNotOnYourThread();

            // True means the count was not reached, so each add restarts the timer.
            if (base.Add(postAction))
            {
                PostCurrentActionsAction.Defer(PostAfterTimeOut);
                return true; // NrOfActions are added and nr was not reached, the timer should be started (or restarted)
            }

            // Later adds must not restart the timer, or steady traffic could delay the post
            // indefinitely.
            if (Deferred)
            {
                return false;
            }

            PostCurrentActionsAction.Defer(PostAfterTimeOut);
            Deferred = true;

            return false; // a deferred action was started (or restarted), after that messages should not trigger a restart of the timer
        }

        public override void Clear()
        {
            SourceDispatcher?.ThrowWhenIAmNotOnYourThread();
            base.Clear();
        }

        public override void Flush()
        {
            SourceDispatcher?.ThrowWhenIAmNotOnYourThread();
            base.Flush();
        }

        protected override void PostCurrentActions()
        {
            SourceDispatcher?.ThrowWhenIAmNotOnYourThread();
            base.PostCurrentActions();
            // Reset after posting so the next batch can start a new timer.
            Deferred = false;
        }
    }
}
