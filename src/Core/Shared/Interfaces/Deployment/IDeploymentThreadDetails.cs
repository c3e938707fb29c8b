using System;

namespace Core.Shared.Interfaces.Deployment
{
    /// <summary>
    /// Usage counters of one dispatcher during a deployment.
    /// </summary>
    public interface IDeploymentThreadDetails
    {
        string Name { get; }
        ushort MaxNumberOfBusyStages { get; }
        ushort NumberOfExecutedStages { get; }
        bool Underused { get; }
        bool Overused { get; }
        TimeSpan TotalProcessingTime { get; }
    }
}
