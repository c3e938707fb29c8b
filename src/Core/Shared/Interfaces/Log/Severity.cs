/*
 * Kinds of log entry, from Debug, the default value, to Fatal, plus Begin and End.
 */
namespace Core.Shared.Interfaces.Log
{
    public enum Severity
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
        Begin,
        End
    }
}
