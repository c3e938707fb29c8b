namespace Core.Shared.Interfaces.Log
{
    /// <summary>
    /// Who a log entry is meant for.
    /// </summary>
    public enum Audience
    {
        Program,
        Application,
        Developer
    }
}
