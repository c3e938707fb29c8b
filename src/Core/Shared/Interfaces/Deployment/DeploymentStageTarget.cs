namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// Where a stage executes: on the main dispatcher, or on any of the controller's deployment
    /// dispatchers.
    /// </summary>
    public enum DeploymentStageTarget
    {
        MainThread,
        DeploymentThread
    }
}
