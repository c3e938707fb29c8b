/*
 * Runs a deployment recipe's stages in parallel and tracks the deployment through a state machine.
 * The states run Available, Deploying, then Deployed or DeployFailed, and optionally
 * UndoingDeployment and DeployUndone. Public requests are posted to a private controller
 * dispatcher, so state, stage lists and per-dispatcher load counters are changed on that
 * dispatcher's thread. Each stage is started from a thread-pool task, asks the controller for a
 * dispatcher through a callback, and reports completion through a notification that is posted back
 * to the controller. When the last stage reports, the result is announced and any undo requested
 * mid-deployment is started; undo de-executes stages newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Deployment;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Notifications;

namespace Core.Shared.Utilities.Deployment
{
  public sealed class DeploymentController : DisposableObjectBase, IDeploymentController, IDeploymentControllerNotifications
  {
    #region Constructors

    /// <summary>
    /// numberOfDeploymentDispatchers sets how many worker dispatchers are created in addition to
    /// the model's main dispatcher; the controller and worker dispatchers are pushed onto the
    /// controller's dispose stack.
    /// </summary>
    public DeploymentController(IDisposeStack disposeStack, IDispatcher dispatcherForNotifications, IDeploymentModel deploymentModel, ushort numberOfDeploymentDispatchers) : base(disposeStack)
    {
      // Child stack for the per-deployment Executed subscriptions; it is disposed with the
      // controller and is emptied by FinalizeDeployment once all stages have reported.
      DeploymentDisposables = DisposeStack.Push(new DisposeStack());

      DispatcherForNotifications = dispatcherForNotifications;
      DeploymentModel = deploymentModel;

      ControllerDispatcher = new Dispatcher(DisposeStack, "DeploymentControllerDispatcher", "Deployment Controller", System.Threading.ApartmentState.MTA, true);

      // The main dispatcher is tracked like the workers so its load appears in the statistics, but
      // it is only handed out to stages that target the main thread.
      MainThreadDetails = new DeploymentThreadDetails {Dispatcher = deploymentModel.MainDispatcher};

      // Numbering starts at 1, so a count of 3 yields DeploymentDispatcher1 to
      // DeploymentDispatcher3; a count of 0 creates none.
      for (var i = 1; i <= numberOfDeploymentDispatchers; i++)
      {
        DeploymentThreadDetails.Add(new DeploymentThreadDetails {Dispatcher = new Dispatcher(DisposeStack, $"DeploymentDispatcher{i}", $"Deployment Dispatcher {i}", System.Threading.ApartmentState.MTA, true)});
      }

      DeploymentState = DeploymentState.Available;
    }

    #endregion Constructors

    #region Private Methods

    /// <summary>
    /// Runs on the controller dispatcher. A recipe is accepted only in a state not listed below,
    /// such as Available; once deployment has begun, including after an undo, further recipes are
    /// silently dropped.
    /// </summary>
    void HandleDeployRequest<T>(T deploymentRecipe) where T : class, IDeploymentRecipe, IDisposable
    {
      if (IsDisposed) { return; }
      switch (DeploymentState)
      {
        case DeploymentState.Deploying:
        case DeploymentState.Deployed:
        case DeploymentState.DeployFailed:
        case DeploymentState.UndoingDeployment:
        case DeploymentState.DeployUndone:
          return;
      }

      DeploymentState = DeploymentState.Deploying;

      // From here on the recipe is owned by the controller's dispose stack, and it builds its
      // stages from the shared model.
      DeploymentRecipe = DisposeStack.Push(deploymentRecipe);
      DeploymentRecipe.CreateStages(DeploymentModel);

      // With no stages there is nothing to wait for, so the deployment succeeds at once with an
      // empty fail-reason list, and DeploymentStarted is never raised.
      if (DeploymentRecipe.Stages.Any())
      {
        Deploy();
      }
      else
      {
        DeploymentState = DeploymentState.Deployed;

        DispatcherForNotifications.Raise(DeploymentDone, (true, Array.Empty<string>()));
      }
    }

    /// <summary>
    /// Runs on the controller dispatcher. During Deploying the request is only recorded, and
    /// UndoDeploymentWhenPending replays it after the last stage reports. While a request is
    /// pending, further ones are ignored, so the first restart flag wins. Undo proceeds only from
    /// Deployed or DeployFailed; in Available it does nothing.
    /// </summary>
    void HandleUndoDeployRequest(bool restartApplication)
    {
      if (IsDisposed) { return; }
      switch (DeploymentState)
      {
        case DeploymentState.UndoingDeployment:
        case DeploymentState.DeployUndone:
          return;
      }

      if (PendingUndoDeployment) { return; }

      if (DeploymentState == DeploymentState.Deploying)
      {
        PendingUndoDeployment = true;
        RestartApplication = restartApplication;
        return;
      }

      switch (DeploymentState)
      {
        case DeploymentState.Deployed:
        case DeploymentState.DeployFailed:
          break;
        default:
          return;
      }

      DeploymentState = DeploymentState.UndoingDeployment;

      UndoDeploy(restartApplication);
    }

    /// <summary>
    /// Requires the controller dispatcher and the Deploying state, which HandleDeployRequest sets
    /// just before calling it.
    /// </summary>
    void Deploy()
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();

      if (DeploymentState != DeploymentState.Deploying) { throw new InvalidOperationException("_deploymentState != DeploymentState.Deploying"); }

      DispatcherForNotifications.Raise(DeploymentStarted);
      Log.WriteBegin("Starting Deploy");

      // Stages are removed from this list as they report, so the list becoming empty in
      // HandleStageExecuted is what marks the end of the deployment.
      ToBeExecutedStages.AddRange(DeploymentRecipe.Stages);

      foreach (var toBeExecutedStage in ToBeExecutedStages)
      {
        var stage = toBeExecutedStage;

        // Each stage starts on a thread-pool task, off the controller thread; this is required
        // because GetFreeDispatcher throws when called on that thread. Subscribing inside the task
        // before Execute puts the handler in place before the stage can report.
        Task.Run(() =>
                 {
                   // The subscription is held in DeploymentDisposables, so FinalizeDeployment
                   // removes all stage callbacks at once.
                   stage.Notifications.Executed.Associate(DeploymentDisposables, OnStageExecuted);

                   stage.Execute(this, GetFreeDispatcher);
                 });
      }
    }

    /// <summary>
    /// Runs on the caller's thread and throws on the controller thread. It forwards a cancel
    /// request to every stage of the recipe, and throws if no deployment has started or if undo has
    /// begun.
    /// </summary>
    void CancelDeployRequest()
    {
      ControllerDispatcher.ThrowWhenIAmOnYourThread();

      switch (DeploymentState)
      {
        case DeploymentState.Deploying:
        case DeploymentState.Deployed:
        case DeploymentState.DeployFailed:
          break;
        default:
          throw new InvalidOperationException("_deploymentState != DeploymentState.Deployed");
      }

      foreach (var deploymentStage in DeploymentRecipe.Stages)
      {
        deploymentStage.CancelRequest();
      }
    }

    /// <summary>
    /// Stages are de-executed latest start time first, and each must signal its wait handle before
    /// the next begins, so undo is strictly sequential and blocks the controller dispatcher
    /// meanwhile. Stages that never reported are not in ExecutedStages and are not undone.
    /// </summary>
    void UndoDeploy(bool restartApplication)
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();

      if (DeploymentState != DeploymentState.UndoingDeployment) { throw new InvalidOperationException("_deploymentState != DeploymentState.UndoingDeployment"); }

      DispatcherForNotifications.Raise(UndoDeploymentStarted);
      Log.WriteBegin("Starting Undo Deploy");

      foreach (var executedStage in ExecutedStages.OrderByDescending(x => x.StartedExecutingAt))
      {
        executedStage.DeExecute();
        executedStage.DeExecutionReadyWaitHandle.WaitOne();
      }

      DeploymentState = DeploymentState.DeployUndone;
      DispatcherForNotifications.Raise(DeploymentUndone, restartApplication);
      Log.WriteEnd("Undo Deploy Done");
    }

    /// <summary>
    /// Callback handed to each stage. It blocks the stage's thread while the choice is made on the
    /// controller dispatcher, so the busy counters are only changed on one thread.
    /// </summary>
    IDispatcher GetFreeDispatcher(DeploymentStageTarget deploymentStageTarget)
    {
      ControllerDispatcher.ThrowWhenIAmOnYourThread();

      return ControllerDispatcher.Invoke(() => HandleGetFreeDispatcher(deploymentStageTarget));
    }

    /// <summary>
    /// A worker is chosen by taking the first idle one, else the one with the fewest busy stages.
    /// For example, busy counts 2, 1, 3 give no idle worker, so the second is picked and its count
    /// becomes 2. The count raised here is lowered again in UpdateStatistics.
    /// </summary>
    IDispatcher HandleGetFreeDispatcher(DeploymentStageTarget deploymentStageTarget)
    {
      DeploymentThreadDetails freeThread;
      if (deploymentStageTarget == DeploymentStageTarget.MainThread)
      {
        freeThread = MainThreadDetails;
      }
      else
      {
        freeThread = TakeFreeDeploymentThread();

        if (freeThread.IsEmpty)
        {
          Log.WriteWarning("No free Deployment Dispatcher, consider updating the Recipe or add an extra Deployment Dispatcher.");

          freeThread = TakeLeastBusiestDeploymentThread();
        }
      }

      freeThread.IncrementNumberOfBusyStages();

      return freeThread.Dispatcher;
    }

    DeploymentThreadDetails TakeFreeDeploymentThread()
    {
      return DeploymentThreadDetails.FirstOrEmpty(candidate => candidate.NumberOfBusyStages == 0);
    }

    DeploymentThreadDetails TakeLeastBusiestDeploymentThread()
    {
      return DeploymentThreadDetails.OrderBy(x => x.NumberOfBusyStages).First();
    }

    /// <summary>
    /// Collects the FailReason of each executed stage whose result is Failed, as a read-only copy.
    /// </summary>
    ICollection<string> GetFailReasons()
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();

      return ExecutedStages.Where(x => x.StageResult == DeploymentStageResult.Failed).Select(executedStage => executedStage.FailReason).ToReadOnlyCopy();
    }

    #region On

    #region When Stage Executed

    /// <summary>
    /// Raised on the stage's thread; the work is posted so that lists and counters are only touched
    /// on the controller dispatcher.
    /// </summary>
    void OnStageExecuted(IDeploymentStage stage)
    {
      ControllerDispatcher.ThrowWhenIAmOnYourThread();
      ControllerDispatcher.Post(() => HandleStageExecuted(stage));
    }

    /// <summary>
    /// Every report updates the statistics, but only the report that empties ToBeExecutedStages
    /// finishes the deployment, after which a deferred undo is started.
    /// </summary>
    void HandleStageExecuted(IDeploymentStage deploymentStage)
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();

      UpdateStatistics(deploymentStage);

      if (ToBeExecutedStages.Any()) { return; }

      FinalizeDeployment();

      UndoDeploymentWhenPending();
    }

    void UpdateStatistics(IDeploymentStage deploymentStage)
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();
      
      ExecutedStages.Add(deploymentStage);
      ToBeExecutedStages.Remove(deploymentStage);

      // The stage's dispatcher is matched by reference to find which entry to credit; the main
      // dispatcher is checked first because it is not in the worker list.
      DeploymentThreadDetails executedOnThread = deploymentStage.DeploymentDispatcher == MainThreadDetails.Dispatcher
        ? MainThreadDetails
        : DeploymentThreadDetails.First(x => x.Dispatcher == deploymentStage.DeploymentDispatcher);

      executedOnThread.AddProcessingTime(deploymentStage.TimeExecuting);
      executedOnThread.DecrementNumberOfBusyStages();
      executedOnThread.IncrementNumberOfExecutedStages();
    }

    void FinalizeDeployment()
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();
      
      // Drops the Executed subscriptions made in Deploy.
      DeploymentDisposables.DisposeAll();

      // Any stage whose result is not Succeeded yields DeployFailed.
      DeploymentState = ExecutedStages.All(x => x.StageResult == DeploymentStageResult.Succeeded) ? DeploymentState.Deployed : DeploymentState.DeployFailed;

      DispatcherForNotifications.Raise(DeploymentDone, (DeploymentState == DeploymentState.Deployed, GetFailReasons()));
    }

    /// <summary>
    /// State is set before posting so that UndoDeploy's state check passes, and any undo request
    /// arriving in between returns early.
    /// </summary>
    void UndoDeploymentWhenPending()
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();
      
      if (!PendingUndoDeployment) { return; }

      PendingUndoDeployment = false;

      DeploymentState = DeploymentState.UndoingDeployment;

      ControllerDispatcher.Post(() => UndoDeploy(RestartApplication));
    }

    /// <summary>
    /// Logs each executed stage in start order, including what it waited on ("Nothing" when it has
    /// no input stages). It returns the sum of execution times, which counts overlapping stages
    /// separately and so is not elapsed time.
    /// </summary>
    TimeSpan OutputDeploymentStageStatistics()
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();

      var totalTimeExecuting = TimeSpan.Zero;

      foreach (var executedStage in ExecutedStages.OrderBy(x => x.StartedExecutingAt))
      {
        var inputStages = executedStage.InputStages.ToArray();
        var inputStagesDescription = inputStages.Any() ? inputStages.Select(x => x.Id).ToDelimitedString(", ") : "Nothing";

        Log.WriteInfo($"{executedStage.Id} {executedStage.StageResult}.");
        Log.WriteInfo($"It ran on {executedStage.DeploymentDispatcher.Name}.");
        Log.WriteInfo($"It waited {TimeSpanFormatter.Format(executedStage.TimeWaitingOnInputStages)} on {inputStagesDescription}.");
        Log.WriteInfo($"Execution started at {executedStage.StartedExecutingAt:HH:mm:ss.fffffff} and took {TimeSpanFormatter.Format(executedStage.TimeExecuting)}.");

        totalTimeExecuting += executedStage.TimeExecuting;
      }

      return totalTimeExecuting;
    }

    /// <summary>
    /// Logs the load of each dispatcher, main dispatcher first.
    /// </summary>
    void OutputDeploymentThreadStatistics()
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();

      var allThreadDetails = new List<DeploymentThreadDetails> {MainThreadDetails};
      allThreadDetails.AddRange(DeploymentThreadDetails);

      foreach (var threadDetails in allThreadDetails)
      {
        Log.WriteInfo($"{threadDetails.Dispatcher.Name} Executed {threadDetails.NumberOfExecutedStages} Stages and took {threadDetails.TotalProcessingTime.TotalMilliseconds} ms.");
        Log.WriteInfo($"MaxNumberOfBusyStages({threadDetails.MaxNumberOfBusyStages}), Underused({threadDetails.Underused}), Overused({threadDetails.Overused}).");
      }
    }

    /// <summary>
    /// Turns the Underused and Overused flags into advice; the worker flags are combined, so one
    /// message covers all workers.
    /// </summary>
    void OutputUtilizationSummary()
    {
      ControllerDispatcher.ThrowWhenIAmNotOnYourThread();

      if (MainThreadDetails.Underused)
      {
        Log.WriteInfo("Main Dispatcher is underused, which is good, keep it up!.");
      }

      if (MainThreadDetails.Overused)
      {
        Log.WriteInfo("Main Dispatcher is overused, make sure that Items which are not bound to it are created on a Deployment Dispatcher.");
      }

      var anyDeploymentDispatcherOverused = DeploymentThreadDetails.Any(x => x.Overused);
      var anyDeploymentDispatcherUnderused = DeploymentThreadDetails.Any(x => x.Underused);

      if (anyDeploymentDispatcherOverused)
      {
        Log.WriteInfo($" Not enough Deployment Dispatchers ({DeploymentThreadDetails.Count}), consider revising Recipe or adding an extra Deployment Dispatcher.");
      }

      if (anyDeploymentDispatcherUnderused)
      {
        Log.WriteInfo("Not all Deployment Dispatchers were used.");
      }
    }

    #endregion When Stage Executed

    #endregion On

    #endregion Private Methods

    #region Properties

    static ILog Log { get; } = LogFactory.GetLog(typeof(DeploymentController));

    IDeploymentModel DeploymentModel { get; }
    /// <summary>
    /// Set once, by HandleDeployRequest; null before a recipe is accepted.
    /// </summary>
    IDeploymentRecipe DeploymentRecipe { get; set; }
    IDisposeStack DeploymentDisposables { get; }
    IDispatcher DispatcherForNotifications { get; }

    Notification<NoArgument> DeploymentStarted { get; } = new Notification<NoArgument>(nameof(DeploymentStarted));
    Notification<(bool, ICollection<string>)> DeploymentDone { get; } = new Notification<(bool, ICollection<string>)>(nameof(DeploymentDone));
    Notification<NoArgument> UndoDeploymentStarted { get; } = new Notification<NoArgument>(nameof(UndoDeploymentStarted));
    Notification<bool> DeploymentUndone { get; } = new Notification<bool>(nameof(DeploymentUndone));

    DeploymentThreadDetails MainThreadDetails { get; }
    List<DeploymentThreadDetails> DeploymentThreadDetails { get; } = new List<DeploymentThreadDetails>();
    List<IDeploymentStage> ToBeExecutedStages { get; } = new List<IDeploymentStage>();
    List<IDeploymentStage> ExecutedStages { get; } = new List<IDeploymentStage>();

    IDispatcher ControllerDispatcher { get; }
    DeploymentState DeploymentState { get; set; }
    /// <summary>
    /// Set while Deploying to defer an undo; RestartApplication keeps the flag that request
    /// carried.
    /// </summary>
    bool PendingUndoDeployment { get; set; }
    bool RestartApplication { get; set; }

    public IDeploymentController DeploymentControllerItf => this;

    #endregion Properties

    #region Explicit Interface

    INotification<NoArgument> IDeploymentControllerNotifications.DeploymentStarted => DeploymentStarted;
    INotification<(bool, ICollection<string>)> IDeploymentControllerNotifications.DeploymentDone => DeploymentDone;
    INotification<NoArgument> IDeploymentControllerNotifications.UndoDeploymentStarted => UndoDeploymentStarted;
    INotification<bool> IDeploymentControllerNotifications.DeploymentUndone => DeploymentUndone;

    IDeploymentControllerNotifications IDeploymentController.Notifications => this;
    IDeploymentModel IDeploymentController.Model => DeploymentModel;
    IDeploymentRecipe IDeploymentController.Recipe => DeploymentRecipe;
    DeploymentState IDeploymentController.State => DeploymentState;
    /// <summary>
    /// Invoke blocks the caller until the list has been built on the controller dispatcher.
    /// </summary>
    ICollection<string> IDeploymentController.FailReasons => ControllerDispatcher.Invoke(GetFailReasons);

    /// <summary>
    /// Both requests are posted and return at once; their outcome arrives only through the
    /// notifications raised on DispatcherForNotifications.
    /// </summary>
    void IDeploymentController.Deploy<T>(T deploymentRecipe) { ControllerDispatcher.Post(() => HandleDeployRequest(deploymentRecipe)); }
    void IDeploymentController.UndoDeploy(bool restartApplication) { ControllerDispatcher.Post(() => HandleUndoDeployRequest(restartApplication)); }
    void IDeploymentController.CancelDeployRequest() { CancelDeployRequest(); }

    #endregion Explicit Interface
  }
}
