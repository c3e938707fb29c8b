/*
 * Runs queued work on one dedicated background thread. Callers either post an item and return at
 * once, or invoke and block until the thread has run it, and an invoke made on the dispatcher
 * thread itself runs inline. Items sit in one queue per priority, all guarded by a single lock,
 * and the thread sleeps on that lock's monitor when nothing is queued, waking on a pulse or after
 * 100 ms to re-check the stop flag. Items can be cancelled by context, processing can be suspended
 * and resumed from other threads, and errors are raised as a notification and rethrown when no
 * subscriber marks them handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Utilities.Process;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatchers;
using Core.Shared.Utilities.Notifications;
using ProcessCaller = Core.Shared.Utilities.Process.Caller;

namespace Core.Shared.Utilities.Dispatchers
{
    /// <summary>
    /// TDispatcherQueue decides the order within one priority: a queue gives first-in, first-out, a
    /// stack last-in, first-out.
    /// </summary>
    public abstract class DispatcherBase<TDispatcherQueue> : DisposableObjectBase, IDispatcher where TDispatcherQueue : IDispatcherQueue, new()
    {
        /// <summary>
        /// Longest monitor wait when idle, which bounds how long a stop request can go unnoticed by
        /// an idle thread.
        /// </summary>
        private const int HundredMs = 100;

        /// <summary>
        /// Static in a generic class, so each closed type, such as the queue-based and the
        /// stack-based dispatcher, has its own notification shared by all of its instances.
        /// </summary>
        private static readonly Notification<(IDispatcher DispatcherItf, DispatcherException Exception)> Exception = new(nameof(Exception));

        public static INotification<(IDispatcher DispatcherItf, DispatcherException Exception)> UnhandledException => Exception;

        private object Synchronization { get; } = new();
        private Dictionary<DispatcherPriority, TDispatcherQueue> DispatcherItemsPerPriority { get; } = new();

        private string Id { get; }
        private string Name { get; }
        private Thread DispatcherThread { get; }
        /// <summary>
        /// Set by the dispatcher thread as its first step, so Start returns only once the thread is
        /// actually executing.
        /// </summary>
        private ManualResetEventSlim ThreadStarted { get; }
        /// <summary>
        /// Set by the dispatcher thread when it sees SuspendProcessing and reset by Resume; Suspend
        /// blocks on it.
        /// </summary>
        private ManualResetEventSlim Suspended { get; }
        private bool Hidden { get; }
        private bool DisallowInvokes { get; }

        private bool SuspendProcessing { get; set; }

        /// <summary>
        /// Read by the processing loop without the lock; once set, the loop exits after its current
        /// dequeue or item.
        /// </summary>
        private bool StopProcessing { get; set; }

        public IDispatcher DispatcherItf => this;

        protected DispatcherBase(IDisposeStack disposeStack, string id, string name, ApartmentState apartmentState = ApartmentState.MTA, bool hidden = false, bool disallowInvokes = false)
            : base(disposeStack)
        {
            Id = id;
            Name = name;
            Hidden = hidden;
            DisallowInvokes = disallowInvokes;

            DispatcherItemsPerPriority.Add(DispatcherPriority.High, new TDispatcherQueue());
            DispatcherItemsPerPriority.Add(DispatcherPriority.Medium, new TDispatcherQueue());
            DispatcherItemsPerPriority.Add(DispatcherPriority.Low, new TDispatcherQueue());
            DispatcherItemsPerPriority.Add(DispatcherPriority.Lowest, new TDispatcherQueue());

            // Both events go on the dispose stack so they are released together with the
            // dispatcher.
            ThreadStarted = DisposeStack.Push(new ManualResetEventSlim());
            Suspended = DisposeStack.Push(new ManualResetEventSlim());
            DispatcherThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Name = name
            };
            DispatcherThread.SetApartmentState(apartmentState);

            DisposeStack.Push(new DisposableAction(Start, Stop));
        }

        private void Start()
        {
            DispatcherThread.Start();
            ThreadStarted.Wait();
        }

        private void Stop()
        {
            // The loop notices the flag within one item or one 100 ms wait, so Join returns after
            // that.
            StopProcessing = true;

            if (!ThreadUtils.AmIOnYourThread(DispatcherThread))
            {
                // No need to wait when this thread gets disposed so no join in that case to prevent a dead lock
                DispatcherThread.Join();
            }
        }

        /// <summary>
        /// Both counts include cancelled items still sitting in a queue, since those are only
        /// dropped at dequeue time.
        /// </summary>
        private bool AreThereNoDispatcherItems() => DispatcherItemsPerPriority.Values.Sum(x => x.Count) == 0;
        private bool IsThereOnlyOneDispatcherItem() => DispatcherItemsPerPriority.Values.Sum(x => x.Count) == 1;

        private void Enqueue(DispatcherItem dispatcherItem)
        {
            lock (Synchronization)
            {
                if (!dispatcherItem.IsPost && Thread.CurrentThread.ManagedThreadId == DispatcherThread.ManagedThreadId)
                {
                    // We're on the dispatcher thread and we're doing an Invoke, instead of routing that back to the dispatcher thread, just execute directly
                    // so that we avoid deadlock and enforce proper stack frame ordering and nested dispatching
                    Execute(dispatcherItem);
                    return;
                }

                DispatcherItemsPerPriority[dispatcherItem.Priority].Enqueue(dispatcherItem);
                // A total of one means the queues were empty before this item, the only state in
                // which the thread may be waiting; for example, posting to an idle dispatcher
                // pulses, while a second post arriving before it wakes does not.
                if (IsThereOnlyOneDispatcherItem())
                {
                    // The processing thread is waiting, so wake it up to do invocations
                    // Monitor.Pulse rather than Monitor.PulseAll, since we want to wake up only 1 thread
                    // This implementation will not work properly if we have multiple processing threads
                    Monitor.Pulse(Synchronization);
                }
            }
        }

        private DispatcherItem DeQueue()
        {
            DispatcherItem? dispatcherItem = null;

            lock (Synchronization)
            {
                // Acknowledges a suspend request from the dispatcher thread, releasing the thread
                // blocked in Suspend; from then on DeQueuePriorityBased hands out nothing until
                // Resume.
                if (SuspendProcessing && !Suspended.IsSet)
                {
                    Suspended.Set();
                }

                if (AreThereNoDispatcherItems())
                {
                    // Wait (sleep) until another item is put into the DispatcherItems queue, otherwise do dequeue
                    Monitor.Wait(Synchronization, HundredMs);
                }

                // Checked again because the wait can end by timeout with the queues still empty,
                // in which case null is returned and the loop re-checks StopProcessing.
                if (!AreThereNoDispatcherItems())
                {
                    dispatcherItem = DeQueuePriorityBased();
                }
            }

            return dispatcherItem;
        }

        /// <summary>
        /// Cancelled items stay in their queues and are discarded when dequeued; cancelling also
        /// releases any thread blocked invoking them.
        /// </summary>
        private void Revoke(string context)
        {
            lock (Synchronization)
            {
                foreach (var keyValuePair in DispatcherItemsPerPriority)
                {
                    var dispatcherItems = keyValuePair.Value
                        .Where(dispatcherItem => !dispatcherItem.IsCancelled && dispatcherItem.Context == context)
                        .ToList();

                    if (dispatcherItems.Any())
                    {
                        foreach (var dispatcherItem in dispatcherItems)
                        {
                            dispatcherItem.Cancel();
                        }
                    }
                }
            }
        }

        private void Suspend()
        {
            // Only the dispatcher thread can set Suspended, so suspending from that thread would
            // wait forever; the call throws instead.
            ThreadUtils.ThrowWhenIAmOnYourThread(DispatcherThread);
            lock (Synchronization)
            {
                SuspendProcessing = true;
            }
            // Waits outside the lock so the dispatcher thread can take it; an item already running
            // finishes before the thread reaches DeQueue and sets Suspended.
            Suspended.Wait();
        }

        private void Resume()
        {
            ThreadUtils.ThrowWhenIAmOnYourThread(DispatcherThread);
            lock (Synchronization)
            {
                SuspendProcessing = false;
                Suspended.Reset();
            }
        }

        private DispatcherItem? DeQueuePriorityBased()
        {
            if (Suspended.IsSet) return null;

            // Queues are scanned in ascending numeric order of the priority enum and the first
            // live item found wins; a queue holding only cancelled items is emptied and the scan
            // moves on.
            foreach (var queue in DispatcherItemsPerPriority.OrderBy(x => x.Key))
            {
                if (queue.Value.Any())
                {
                    var dispatcherItem = DeQueueWhileSkippingCancelled(queue.Value);
                    if (dispatcherItem != null) return dispatcherItem;
                }
            }

            return null;
        }

        /// <summary>
        /// Drops cancelled items until a live one turns up or the queue runs dry; for example
        /// [cancelled A, B] drops A and returns B, while [cancelled A] returns null and leaves the
        /// queue empty.
        /// </summary>
        private static DispatcherItem? DeQueueWhileSkippingCancelled(TDispatcherQueue queue)
        {
            DispatcherItem? dispatcherItem;
            do
            {
                if (queue.Count == 0)
                {
                    return null;
                }

                dispatcherItem = queue.Dequeue();
            } while (dispatcherItem != null && dispatcherItem.IsCancelled);

            return dispatcherItem;
        }

        private void Execute(DispatcherItem dispatcherItem)
        {
            dispatcherItem.Invoke();

            // Only posted items report errors here, on the dispatcher thread; an invoked item's
            // error is left on the item for the invoking thread, which checks HasError after
            // waiting.
            if (!dispatcherItem.HasError || !dispatcherItem.IsPost) return;
            HandleError(dispatcherItem);
        }

        private void ProcessQueue()
        {
            ThreadStarted.Set();

            while (!StopProcessing)
            {
                // DeQueue returns null after an idle timeout or while suspended, so the loop comes
                // round to re-check the stop flag.
                var dispatcherItem = DeQueue();
                if (dispatcherItem != null)
                {
                    Execute(dispatcherItem);
                }
            }
        }

        private void HandleError(DispatcherItem dispatcherItem)
        {
            var exceptionArgs = new DispatcherException
            {
                DuringPost = dispatcherItem.IsPost,
                Exception = dispatcherItem.Exception!
            };

            Exception.RaiseNotificationItf.Raise((this, exceptionArgs), () => exceptionArgs.Handled);

            // Unhandled errors are rethrown: on the dispatcher thread for a post, on the invoking
            // thread for an invoke.
            if (!exceptionArgs.Handled)
            {
                throw dispatcherItem.Exception!;
            }
        }

        private TResult Invoke<TResult>(Func<TResult> function, DispatcherPriority priority, string context, string caller)
        {
            // After disposal nothing is queued and the caller gets the type's default value, for
            // example 0 for int or null for a reference type.
            if (IsDisposed) return default!;

            // The item sets this event after it runs or when it is cancelled, and it is disposed
            // when this method returns.
            using var invokedEvent = new ManualResetEventSlim();
            var dispatcherItem = new FunctionDispatcherItem<TResult>(function, priority, context, false, invokedEvent);
            Enqueue(dispatcherItem);
            dispatcherItem.WaitForInvoked(); // If this is called from the dispatcher the item will be executed right away

            if (dispatcherItem.HasError)
            {
                HandleError(dispatcherItem);
            }
            // A cancelled item never ran, so Result still holds its default value.
            return dispatcherItem.Result!;
        }

        private void Invoke(Action action, DispatcherPriority priority, string context, string caller)
        {
            if (IsDisposed) return;

            using var invokedEvent = new ManualResetEventSlim();
            var dispatcherItem = new ActionDispatcherItem(action, priority, context, false, invokedEvent);
            Enqueue(dispatcherItem);
            dispatcherItem.WaitForInvoked(); // If this is called from the dispatcher the item will be executed right away

            if (dispatcherItem.HasError)
            {
                HandleError(dispatcherItem);
            }
        }
    
        private void Post(Action action, DispatcherPriority priority, string context, string caller)
        {
            if (IsDisposed) return;

            var dispatcherItem = new ActionDispatcherItem(action, priority, context, true);
            Enqueue(dispatcherItem);
        }

        private void CheckInvokePreConditions()
        {
            // Applied only to the IDispatcher Invoke methods; Post, PostWhenNotOnYourThread and
            // WaitForIdle go through the private methods and skip this check.
            if (DisallowInvokes) throw new InvalidOperationException($"Invoke is not allowed on Dispatcher {Name}");
        }

        #region Explicit implementation is used to make sure there always is an itf in the queue management when relaying the queue back e.g. used as fromValue in Action & Func

        string IDispatcher.Id => Id;

        string IDispatcher.Name => Name;

        int IDispatcher.ThreadId => DispatcherThread.ManagedThreadId;

        bool IDispatcher.IsRunning
        {
            get { return !IsDisposed && !StopProcessing && !SuspendProcessing; }
        }

        bool IDispatcher.Hidden => Hidden;

        bool IDispatcher.DisallowInvokes => DisallowInvokes;

        TResult IDispatcher.Invoke<TResult>(Func<TResult> function, DispatcherPriority priority, string context, string filePath, int lineNumber, string memberName)
        {
            CheckInvokePreConditions();
            return Invoke(function, priority, context, ProcessCaller.From(filePath, lineNumber, memberName));
        }

        void IDispatcher.Invoke(Action action, DispatcherPriority priority, string context, string filePath, int lineNumber, string memberName)
        {
            CheckInvokePreConditions();
            Invoke(action, priority, context, ProcessCaller.From(filePath, lineNumber, memberName));
        }

        void IDispatcher.Post(Action action, DispatcherPriority priority, string context, string filePath, int lineNumber, string memberName)
        {
            Post(action, priority, context, ProcessCaller.From(filePath, lineNumber, memberName));
        }

        void IDispatcher.PostWhenNotOnYourThread(Action action, DispatcherPriority priority, string context, string filePath, int lineNumber, string memberName)
        {
            // On the dispatcher thread the action runs inline through the Invoke path; from any
            // other thread it is queued and the caller returns at once.
            if (ThreadUtils.AmIOnYourThread(DispatcherThread))
            {
                Invoke(action, priority, context, ProcessCaller.From(filePath, lineNumber, memberName));
            }
            else
            {
                Post(action, priority, context, ProcessCaller.From(filePath, lineNumber, memberName));
            }
        }

        void IDispatcher.Revoke(string context)
        {
            Revoke(context);
        }

        void IDispatcher.WaitForIdle()
        {
            // Blocks until an empty action queued at Lowest priority has run, so items the
            // priority scan picks ahead of it run first; on the dispatcher thread it returns at
            // once.
            Invoke(() => { }, DispatcherPriority.Lowest, string.Empty, nameof(IDispatcher.WaitForIdle));
        }

        bool IDispatcher.AmIOnYourThread() => ThreadUtils.AmIOnYourThread(DispatcherThread);

        void IDispatcher.ThrowWhenIAmNotOnYourThread()
        {
            ThreadUtils.ThrowWhenIAmNotOnYourThread(DispatcherThread);
        }

        void IDispatcher.ThrowWhenIAmOnYourThread()
        {
            ThreadUtils.ThrowWhenIAmOnYourThread(DispatcherThread);
        }

        void IDispatcher.Suspend()
        {
            Suspend();
        }

        void IDispatcher.Resume()
        {
            Resume();
        }

        #endregion
    }
}
