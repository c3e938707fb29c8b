namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// Where a deployment controller stands; it starts Available.
    /// </summary>
    public enum DeploymentState
    {
        Available,
        Deploying,
        Deployed,
        DeployFailed,
        UndoingDeployment,
        DeployUndone
    }
}
