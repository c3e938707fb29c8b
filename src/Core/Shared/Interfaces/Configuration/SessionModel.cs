namespace Core.Shared.Interfaces.Configuration
{
    /// <summary>
    /// Base of an application's state for one run, shared by the deployment stages.
    /// </summary>
    public class SessionModel
    {
    }
}
