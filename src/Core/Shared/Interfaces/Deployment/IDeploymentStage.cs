using System;
using System.Collections.Generic;
using System.Threading;
using Core.Shared.Interfaces.Dispatchers;

namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// One step of a deployment: it waits for its input stages, executes on a dispatcher chosen for
    /// its target, and can later be undone.
    /// </summary>
    public interface IDeploymentStage
    {
        IDeploymentStageNotifications Notifications { get; }
        string Id { get; }
        DeploymentStageTarget DeploymentStageTarget { get; }
        ICollection<IDeploymentStage> InputStages { get; }
        IDispatcher MainDispatcher { get; }
        IDispatcher DeploymentDispatcher { get; }
        bool ExecutionReady { get; }
        WaitHandle ExecutionReadyWaitHandle { get; }
        bool DeExecutionReady { get; }
        WaitHandle DeExecutionReadyWaitHandle { get; }
        DeploymentStageResult StageResult { get; }
        string FailReason { get; }
        DateTime StartedWaitingOnInputStagesAt { get; }
        TimeSpan TimeWaitingOnInputStages { get; }
        DateTime StartedExecutingAt { get; }
        TimeSpan TimeExecuting { get; }

        void Execute(IDeploymentController deploymentController, Func<DeploymentStageTarget, IDispatcher> getFreeDispatcher);
        void DeExecute();
        void CancelRequest();
    }
}
