using System.Collections.Generic;
using Core.Shared.Interfaces.Notifications;

namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// Raised as a deployment starts and ends (success and fail reasons) and as it is undone
    /// (whether to restart the application).
    /// </summary>
    public interface IDeploymentControllerNotifications
    {
        INotification<NoArgument> DeploymentStarted { get; }
        INotification<(bool, ICollection<string>)> DeploymentDone { get; }
        INotification<NoArgument> UndoDeploymentStarted { get; }
        INotification<bool> DeploymentUndone { get; }
    }
}
