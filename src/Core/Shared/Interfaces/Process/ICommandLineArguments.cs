namespace Core.Shared.Interfaces.Process
{
    /// <summary>
    /// Typed access to "-name=value" command line arguments.
    /// </summary>
    public interface ICommandLineArguments
    {
        string[] UnrecognizedArguments { get; }
        T GetArgumentValue<T>(string argumentName, T defaultValue);
    }
}
