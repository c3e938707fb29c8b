using Core.Shared.Interfaces.Notifications;

namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// Raised when a stage has executed and when it has been undone.
    /// </summary>
    public interface IDeploymentStageNotifications
    {
        INotification<IDeploymentStage> Executed { get; }
        INotification<IDeploymentStage> DeExecuted { get; }
    }
}
