namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// Outcome of a stage; a stage that has not run holds the default, NoOperation.
    /// </summary>
    public enum DeploymentStageResult
    {
        NoOperation,
        Succeeded,
        Failed,
        Cancelled
    }
}
