/*
 * Runs one deployment step as a stage that waits for its input stages, executes on a dispatcher
 * picked for its target, records the outcome, and later undoes itself and disposes what it built.
 * Execute polls the inputs on the calling thread and posts ExecuteStage to the chosen dispatcher,
 * where SetExecuted stores the result, asks the controller to cancel on failure, sets the ready
 * event and raises Executed. DeExecute posts its work to that same dispatcher, so it needs Execute
 * first. DeploymentThreadDetails counts busy and executed stages per dispatcher, and
 * PlatformDeploymentStage is an input-free stage that sets up dialogs, file repositories and user
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Core.Shared.Interfaces.Configuration;
using Core.Shared.Interfaces.Deployment;
using Core.Shared.Interfaces.Dialogs;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Interfaces.Process;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Lambdas;
using Core.Shared.Utilities.MediaService;
using Core.Shared.Utilities.Models;
using Core.Shared.Utilities.Notifications;
using Core.Shared.Translations;
using Core.Shared.Utilities.Global;

namespace Core.Shared.Utilities.Deployment
{
    /// <summary>
    /// Usage figures for one dispatcher; NumberOfBusyStages moves up and down with the
    /// Increment/Decrement pair, while the other counters and the processing-time total only grow.
    /// </summary>
    public sealed class DeploymentThreadDetails : Empty, IDeploymentThreadDetails
    {
        #region Public properties

        public IDispatcher Dispatcher { get; set; }

        /// <summary>
        /// Reads Dispatcher.Name, so Dispatcher must be set before the name is asked for.
        /// </summary>
        string IDeploymentThreadDetails.Name => Dispatcher.Name;

        public ushort NumberOfBusyStages { get; private set; }

        ushort IDeploymentThreadDetails.MaxNumberOfBusyStages => MaxNumberOfBusyStages;
        public ushort MaxNumberOfBusyStages { get; private set; }

        ushort IDeploymentThreadDetails.NumberOfExecutedStages => NumberOfExecutedStages;
        public ushort NumberOfExecutedStages { get; private set; }

        bool IDeploymentThreadDetails.Underused => Underused;
        /// <summary>
        /// True while no stage has been counted as executed on this dispatcher.
        /// </summary>
        public bool Underused => NumberOfExecutedStages == 0;

        bool IDeploymentThreadDetails.Overused => Overused;
        public bool Overused { get; private set; }

        TimeSpan IDeploymentThreadDetails.TotalProcessingTime => TotalProcessingTime;
        public TimeSpan TotalProcessingTime { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Overused latches to true the first time two stages are busy at once and is never
        /// cleared, and MaxNumberOfBusyStages keeps the peak; e.g. busy counts 1, 2, 1 leave Max at
        /// 2 and Overused true.
        /// </summary>
        public void IncrementNumberOfBusyStages()
        {
            NumberOfBusyStages++;
            if (NumberOfBusyStages > 1)
                Overused = true;
            if (NumberOfBusyStages > MaxNumberOfBusyStages)
                MaxNumberOfBusyStages = NumberOfBusyStages;
        }

        public void DecrementNumberOfBusyStages()
        {
            NumberOfBusyStages--;
        }

        public void IncrementNumberOfExecutedStages()
        {
            NumberOfExecutedStages++;
        }

        public void AddProcessingTime(TimeSpan processingTime)
        {
            TotalProcessingTime += processingTime;
        }

        #endregion
    }

    #region public abstract class DeploymentStage : DisposableObjectBase, IDeploymentStage

    /// <summary>
    /// Lifecycle state lives in three manual-reset events: ExecutionReady (outcome recorded),
    /// CancelRequested and DeExecutionReady, and none of them is reset in this class.
    /// </summary>
    public abstract class DeploymentStage : DisposableObjectBase, IDeploymentStage, IDeploymentStageNotifications
    {
        #region Private abstract members

        protected abstract IEnumerable<IDeploymentStage> InputStages { get; }
        protected abstract Result Execute(IDisposeStack disposeStack);        // one execution only, implemented by the deriving class
        protected abstract Result DeExecute();        // one execution only, implemented by the deriving class

        #endregion

        #region Constructors

        /// <summary>
        /// The stage's own dispose stack and the three events are pushed onto the object's dispose
        /// stack; the stage's own stack is what the derived Execute receives and what
        /// DeExecuteStage empties.
        /// </summary>
        protected DeploymentStage(DeploymentStageTarget deploymentStageTarget)
        {
            Log = LogFactory.GetLog(GetType());

            DisposeStackForStage = DisposeStack.Push(new DisposeStack());

            DeploymentStageTarget = deploymentStageTarget;

            ExecutionReadyEvent = DisposeStack.Push(new ManualResetEventSlim());
            CancelRequestedEvent = DisposeStack.Push(new ManualResetEventSlim());
            DeExecutionReadyEvent = DisposeStack.Push(new ManualResetEventSlim());
        }

        #endregion

        #region Private properties

        /// <summary>
        /// Raised with this stage as the payload, Executed after the outcome is recorded and
        /// DeExecuted after teardown.
        /// </summary>
        private Notification<IDeploymentStage> Executed { get; } = new Notification<IDeploymentStage>(nameof(Executed));
        private Notification<IDeploymentStage> DeExecuted { get; } = new Notification<IDeploymentStage>(nameof(DeExecuted));

        private ManualResetEventSlim ExecutionReadyEvent { get; }
        private ManualResetEventSlim CancelRequestedEvent { get; }
        private ManualResetEventSlim DeExecutionReadyEvent { get; }
        private IDisposeStack DisposeStackForStage { get; }

        /// <summary>
        /// Keeps its default until SetExecuted runs; FailReason is the message handed to
        /// SetExecuted together with the outcome.
        /// </summary>
        private DeploymentStageResult StageResult { get; set; }
        private string FailReason { get; set; }

        /// <summary>
        /// Set by InternalExecute; every member that reads the model through it
        /// (CommandLineArguments, the dispatchers, configuration, session, RequestShutdown) works
        /// only after Execute has been called.
        /// </summary>
        private IDeploymentController DeploymentController { get; set; }

        private StartStopTimestamps WaitingOnInputStagesStartStopTimestamps { get; } = new StartStopTimestamps();
        private StartStopTimestamps ExecutingStartStopTimestamps { get; } = new StartStopTimestamps();


        #endregion

        #region Protected properties

        protected ILog Log { get; }
        protected string Id => GetType().Name;
        protected DeploymentStageTarget DeploymentStageTarget { get; }
        protected ICommandLineArguments CommandLineArguments => DeploymentController.Model.CommandLineArguments;
        protected IDispatcher MainDispatcher => DeploymentController.Model.MainDispatcher;
        protected IDispatcher DispatcherForNotifications => DeploymentController.Model.DispatcherForNotifications;

        /// <summary>
        /// Chosen by the getFreeDispatcher callback after the input wait; both the execute and the
        /// de-execute work run on it.
        /// </summary>
        protected IDispatcher DeploymentDispatcher { get; private set; }

        /// <summary>
        /// Casts through object, so a configuration of another type throws InvalidCastException at
        /// run time instead of failing to compile.
        /// </summary>
        protected TConfigurationModel GetConfiguration<TConfigurationModel>()
            where TConfigurationModel : ConfigurationModel
        {
            return (TConfigurationModel)(object)DeploymentController.Model.Configuration;
        }

        protected TSessionModel GetSession<TSessionModel>()
            where TSessionModel : SessionModel
        {
            return (TSessionModel)(object)DeploymentController.Model.Session;
        }

        /// <summary>
        /// Hands shutdown to the controller's UndoDeploy, passing on whether the application should
        /// restart.
        /// </summary>
        protected void RequestShutdown(bool restartApplication)
        {
            DeploymentController.UndoDeploy(restartApplication);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Returns true at once when there are no input stages; the waiting timestamps are recorded
        /// either way.
        /// </summary>
        private bool WaitForInputStages()
        {
            #region Constants

            var inputStagesReady = true;
            // A debugger session gets an hour instead of a minute, so pausing inside an input
            // stage does not trip the timeout.
            var timeout = Debugger.IsAttached ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(1);

            #endregion

            WaitingOnInputStagesStartStopTimestamps.Start();

            if (InputStages.Any())
                while (true)
                {
                    // The limit counts from when waiting began, not per pass; e.g. without a
                    // debugger, a wait begun at t gives up at the first check at or after t plus
                    // one minute.
                    if (DateTimeZone.HighResolutionDateTime.NowInUTC - WaitingOnInputStagesStartStopTimestamps.StartedAtInUTC >= timeout)
                    {
                        // Timed out occurred.
                        inputStagesReady = false;
                        break;
                    }

                    if (CancelRequestedEvent.IsSet)
                    {
                        // Cancel Requested.
                        inputStagesReady = false;
                        break;
                    }

                    // All inputs having finished is not enough: any input whose StageResult is not
                    // Succeeded (Failed, Cancelled, NoOperation) makes this stage's inputs not
                    // ready.
                    if (InputStages.All(x => x.ExecutionReady))
                    {
                        // All inputs are ExecutionReady, but maybe some Failed.

                        inputStagesReady = InputStages.All(x => x.StageResult == DeploymentStageResult.Succeeded);
                        break;
                    }

                    // One-millisecond sleep between polls; each pass checks the timeout and the
                    // cancel flag before looking at the inputs.
                    Thread.Sleep(1);
                }

            WaitingOnInputStagesStartStopTimestamps.Stop();

            return inputStagesReady;
        }

        private void SetExecuted(DeploymentStageResult stageResult, string failReason = "")
        {
            // Must run on the stage's dispatcher thread; it is only called from the action
            // InternalExecute posts there.
            DeploymentDispatcher.ThrowWhenIAmNotOnYourThread();

            StageResult = stageResult;
            FailReason = failReason;

            // Only Failed asks the controller to cancel the deployment; Cancelled and NoOperation
            // outcomes are recorded without it.
            if (StageResult == DeploymentStageResult.Failed)
            {
                Log.WriteError($"Stage {Id} can not be Executed, Reason: {FailReason}.");

                DeploymentController.CancelDeployRequest();
            }

            // The event is set before Executed is raised, so handlers and stages polling this one
            // already see ExecutionReady true and the final StageResult.
            ExecutionReadyEvent.Set();
            Executed.RaiseNotificationItf.Raise(this, FunctionPresets.NoStop);
        }

        private void InternalExecute(IDeploymentController deploymentController, Func<DeploymentStageTarget, IDispatcher> getFreeDispatcher)
        {
            DeploymentController = deploymentController;

            // The wait runs on the thread that called Execute, before any dispatcher is picked, so
            // that thread blocks for up to the timeout.
            var inputStagesReady = WaitForInputStages();

            // The dispatcher is requested only once the inputs are settled.
            DeploymentDispatcher = getFreeDispatcher(DeploymentStageTarget);

            // The timed work and SetExecuted both run inside the posted action, so the outcome and
            // the ready event are set from the dispatcher's thread.
            DeploymentDispatcher.Post(() =>
            {
                ExecutingStartStopTimestamps.Start();

                var exe = ExecuteStage(inputStagesReady);

                ExecutingStartStopTimestamps.Stop();

                SetExecuted(exe.Value, exe.Message);
            });
        }

        /// <summary>
        /// Every outcome is wrapped in Result.OK; the stage's success or failure travels in the
        /// value and the message, never as a failed Result.
        /// </summary>
        private Result<DeploymentStageResult> ExecuteStage(bool inputStagesReady)
        {
            #region Input Checks

            // The checks run in this order, so a stage that already has an outcome reports
            // NoOperation, and a cancel wins over failed inputs: cancelled while the inputs failed
            // or timed out gives Cancelled.
            if (ExecutionReadyEvent.IsSet)
                return Result.OK(DeploymentStageResult.NoOperation);

            if (CancelRequestedEvent.IsSet)
                return Result.OK(DeploymentStageResult.Cancelled);

            if (!inputStagesReady)
                return Result.OK(DeploymentStageResult.Failed)
                    .WithMessage(Strings.string_Deployment_InputStagesNotReady);

            #endregion

            #region Execute

            try
            {
                // The derived Execute gets the stage's own dispose stack, so whatever it registers
                // there is released in DeExecuteStage.
                var res1 = Execute(DisposeStackForStage);

                return res1.Succeeded
                    ? Result.OK(DeploymentStageResult.Succeeded)
                    : Result.OK(DeploymentStageResult.Failed)
                        .WithMessage(res1.Message);
            }
            catch (Exception ex)
            {
                // An exception becomes a Failed outcome whose message is the full exception text,
                // and it does not propagate into the dispatcher.
                return Result.OK(DeploymentStageResult.Failed)
                    .WithMessage(ex.ToString());
            }

            #endregion
        }

        private void InternalDeExecute()
        {
            // Checks the caller's thread against the stage dispatcher, the reverse of the check in
            // SetExecuted.
            DeploymentDispatcher.ThrowWhenIAmOnYourThread();

            DeploymentDispatcher.Post(DeExecuteStage);
        }

        private void DeExecuteStage()
        {
            // A second call returns here; a stage that never recorded an outcome also returns,
            // below, and its dispose stack is left alone.
            if (DeExecutionReadyEvent.IsSet)
                return;

            if (!ExecutionReadyEvent.IsSet)
                return;

            #region Execute-DeExecute

            // Only a Succeeded stage is undone; Failed or Cancelled stages skip DeExecute but
            // still dispose their stack below, and failures here are only logged as warnings.
            if (StageResult == DeploymentStageResult.Succeeded)
                try
                {
                    var res1 = DeExecute();

                    if (!res1.Succeeded)
                        Log.WriteWarning($"Stage {Id} can not be DeExecuted, Reason: {res1.Message}.");
                }
                catch (Exception ex)
                {
                    Log.WriteWarning($"Stage {Id} can not be DeExecuted.{Environment.NewLine}{ex}");
                }

            #endregion

            #region Disposal

            try
            {
                // Disposal runs whatever the outcome, releasing what Execute registered in the
                // stage's stack.
                DisposeStackForStage.DisposeAll();
            }
            catch (Exception ex)
            {
                Log.WriteWarning($"DisposeStack for Stage {Id} can not be Disposed.{Environment.NewLine}{ex}");
            }

            #endregion

            // Set before DeExecuted is raised, as with ExecutionReady and Executed.
            DeExecutionReadyEvent.Set();
            DeExecuted.RaiseNotificationItf.Raise(this, FunctionPresets.NoStop);
        }

        #endregion

        #region Public properties

        public IDeploymentStage DeploymentStageItf => this;

        IDeploymentStageNotifications IDeploymentStage.Notifications => this;
        string IDeploymentStage.Id => Id;
        DeploymentStageTarget IDeploymentStage.DeploymentStageTarget => DeploymentStageTarget;
        ICollection<IDeploymentStage> IDeploymentStage.InputStages => InputStages.ToReadOnlyCopy();
        IDispatcher IDeploymentStage.MainDispatcher => MainDispatcher;
        IDispatcher IDeploymentStage.DeploymentDispatcher => DeploymentDispatcher;
        bool IDeploymentStage.ExecutionReady => ExecutionReadyEvent.IsSet;
        WaitHandle IDeploymentStage.ExecutionReadyWaitHandle => ExecutionReadyEvent.WaitHandle;
        bool IDeploymentStage.DeExecutionReady => DeExecutionReadyEvent.IsSet;
        WaitHandle IDeploymentStage.DeExecutionReadyWaitHandle => DeExecutionReadyEvent.WaitHandle;
        DeploymentStageResult IDeploymentStage.StageResult => StageResult;
        string IDeploymentStage.FailReason => FailReason;
        INotification<IDeploymentStage> IDeploymentStageNotifications.Executed => Executed;
        INotification<IDeploymentStage> IDeploymentStageNotifications.DeExecuted => DeExecuted;

        #endregion

        #region IDeploymentStage implementation
        DateTime IDeploymentStage.StartedWaitingOnInputStagesAt => WaitingOnInputStagesStartStopTimestamps.StartedAtInUTC;
        TimeSpan IDeploymentStage.TimeWaitingOnInputStages => WaitingOnInputStagesStartStopTimestamps.Elapsed;
        DateTime IDeploymentStage.StartedExecutingAt => ExecutingStartStopTimestamps.StartedAtInUTC;
        TimeSpan IDeploymentStage.TimeExecuting => ExecutingStartStopTimestamps.Elapsed;

        void IDeploymentStage.Execute(IDeploymentController deploymentController, Func<DeploymentStageTarget, IDispatcher> getFreeDispatcher)
        {
            InternalExecute(deploymentController, getFreeDispatcher);
        }
        void IDeploymentStage.DeExecute()
        {
            InternalDeExecute();
        }
        /// <summary>
        /// Only sets the flag: a stage still waiting sees it on its next poll and one not yet run
        /// records Cancelled, but this class does not interrupt a stage already inside Execute.
        /// </summary>
        void IDeploymentStage.CancelRequest()
        {
            CancelRequestedEvent.Set();
        }
        #endregion
    }

    #endregion

    #region public abstract class PlatformDeploymentStage : DeploymentStage
    /// <summary>
    /// A stage with no input stages, so it never waits; its Execute sets up dialogs, file
    /// repositories and user messages, handing the stage's dispose stack to the services that take
    /// one.
    /// </summary>
    public abstract class PlatformDeploymentStage : DeploymentStage
    {
        #region Constructors

        protected PlatformDeploymentStage(DeploymentStageTarget deploymentStageTarget) : base(deploymentStageTarget)
        {
        }

        #endregion

        #region Public properties

        public bool DebuggingIsPossible { get; private set; }
        public IDialogs Dialogs { get; private set; }
        public IFileRepository FileRepository { get; private set; }
        public IFileRepository RecentFilesRepository { get; private set; }
        public List<string> RecentFiles { get; } = new List<string>();
        public List<FavoriteFilesModel> AllFavoriteFiles { get; } = new List<FavoriteFilesModel>();

        #endregion

        #region Protected methods

        protected override Result Execute(IDisposeStack disposeStack)
        {
            // True when the executing assembly's directory holds any .pdb file; if the directory
            // lookup throws, ExecuteStage turns that into a Failed outcome.
            DebuggingIsPossible = Directory.GetFiles(Assembly.GetExecutingAssembly().GetDirectory(), "*.pdb").Length > 0;

            Dialogs = CreateDialogs(disposeStack, MainDispatcher, DispatcherForNotifications);
            FileRepository = new FileRepository(disposeStack, DispatcherForNotifications);
            // Built over this stage's RecentFiles list.
            RecentFilesRepository = new RecentFilesRepository(RecentFiles);
            // Assigns GlobalShortcut.LocalUserMessages; DeExecute does not clear it.
            GlobalShortcut.LocalUserMessages = new UserMessages.UserMessages(disposeStack, DispatcherForNotifications);

            return Result.OK();
        }

        /// <summary>
        /// Nothing to undo by hand; the services given the dispose stack are released by the
        /// disposal in DeExecuteStage.
        /// </summary>
        protected override Result DeExecute()
        {
            return Result.OK();
        }

        #endregion

        #region Private abstract members

        protected abstract IDialogs CreateDialogs(IDisposeStack disposeStack, IDispatcher uiDispatcher,
            IDispatcher dispatcherForNotifications);

        #endregion

        #region Overrides

        protected override IEnumerable<IDeploymentStage> InputStages => Enumerable.Empty<IDeploymentStage>();

        #endregion
    }
    #endregion
}
