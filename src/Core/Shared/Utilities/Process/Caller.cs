namespace Core.Shared.Utilities.Process;

public static class Caller
{
    /// <summary>
    /// Formats caller info, for example "a.cs, line 12, Run.".
    /// </summary>
    public static string From(string filePath, int lineNumber, string memberName)
    {
        return string.Format("{0}, line {1}, {2}.", filePath, lineNumber, memberName);
    }
}
