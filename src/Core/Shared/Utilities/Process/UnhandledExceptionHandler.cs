/*
 * Hooks three sources of uncaught failures: AppDomain unhandled exceptions, unobserved task
 * exceptions and the dispatcher's UnhandledException notification. Each is written to the log as
 * an error and then passed to ForceExit. Every subscription is registered on the dispose stack, so
 * disposing the stack removes the handlers again. Log and ForceExit come from
 * UnhandledExceptionHandlerBase.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Log;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.Process
{
    [SuppressMessage("ReSharper", "LocalizableElement")]
    public class UnhandledExceptionHandler : UnhandledExceptionHandlerBase
    {
        /// <summary>
        /// Each DisposableAction pairs a subscription with its removal, so handlers are detached in
        /// reverse order when the stack is disposed.
        /// </summary>
        public UnhandledExceptionHandler(IDisposeStack disposeStack, ILogGenerator logGenerator) : base(disposeStack, logGenerator)
        {
            // Setup App CurrentDomain UnhandledException event handling
            DisposeStack.Push(new DisposableAction(
                () => AppDomain.CurrentDomain.UnhandledException += OnUnhandledException,
                () => AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException));

            // Setup App TaskScheduler UnobservedTaskException event handling
            DisposeStack.Push(new DisposableAction(
                () => TaskScheduler.UnobservedTaskException += OnUnobservedTaskException,
                () => TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException));
            
            // Setup App Dispatcher UnhandledException event handling
            DispatcherBase<DispatcherQueue>.UnhandledException.Associate(DisposeStack,
                OnDispatcherUnhandledException);
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            // ExceptionObject is typed as object and is passed to ForceExit unchanged, even if it
            // is not an Exception.
            Log.WriteError($"An UnhandledException occurred:{Environment.NewLine}{unhandledExceptionEventArgs.ExceptionObject}");
            ForceExit(unhandledExceptionEventArgs.ExceptionObject);
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            // This event is raised for a faulted task whose exception was never observed, usually
            // when that task is finalized, so it can arrive long after the failure.
            Log.WriteError($"An UnobservedTaskException occurred:{Environment.NewLine}{unobservedTaskExceptionEventArgs.Exception}");
            ForceExit(unobservedTaskExceptionEventArgs.Exception);
        }

        private void OnDispatcherUnhandledException((IDispatcher, DispatcherException) args)
        {
            // The dispatcher name is logged so it is clear which queue the exception escaped from.
            Log.WriteError($"An UnhandledException occurred in {args.Item1.Name}:{Environment.NewLine}{args.Item2.Exception}");
            ForceExit(args.Item2.Exception);
        }
    }
}
