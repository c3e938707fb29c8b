/*
 * Parses "-name=value" arguments once, at construction, into a dictionary keyed by the lower-cased
 * name. All other arguments are kept, in order, as unrecognized. A lookup lower-cases the
 * requested name and converts the stored string to the requested type. It falls back to the
 * caller's default when the name is absent or the conversion fails.
 */
using System;
using System.Collections.Generic;
using Core.Shared.Interfaces.Process;

namespace Core.Shared.Utilities.Process;

/// <summary>
/// Strongly typed access to command line arguments
/// </summary>
public sealed class CommandLineArguments : ICommandLineArguments
{
    private const string ArgumentPrefix = "-";
    private const string ArgumentPostfix = "=";

    public ICommandLineArguments CommandLineArgumentsItf => this;

    private Dictionary<string, string> Arguments { get; } = new Dictionary<string, string>();
    private List<string> UnrecognizedArguments { get; } = new List<string>();

    public CommandLineArguments(IEnumerable<string> arguments)
    {
        ParseCommandLineArguments(arguments);
    }

    private void ParseCommandLineArguments(IEnumerable<string> args)
    {
        Arguments.Clear();
        UnrecognizedArguments.Clear();

        foreach (string argument in args)
        {
            // An argument such as "file.txt" or "-verbose" lacks the prefix or the "=", so it is
            // kept as unrecognized.
            if (!argument.StartsWith(ArgumentPrefix) || !argument.Contains(ArgumentPostfix))
            {
                UnrecognizedArguments.Add(argument);
                continue;
            }

            int indexOfEqualSign = argument.IndexOf(ArgumentPostfix, StringComparison.Ordinal);
            // This holds the key's length. For "-Width=700" the "=" is at index 6, giving 5, so
            // the key is Substring(1, 5), lowered to "width". The value starts at 5 + 1 + 1 = 7,
            // which gives "700". Only the first "=" splits, so "-p=a=b" maps p to "a=b".
            int valueStartIndex = indexOfEqualSign - ArgumentPrefix.Length;
            // Dictionary.Add throws on a repeated key, so "-a=1 -A=2" makes the constructor throw.
            Arguments.Add(argument.Substring(ArgumentPrefix.Length, valueStartIndex).ToLower(), // width in -width=700
                          argument.Substring(valueStartIndex + ArgumentPrefix.Length + ArgumentPostfix.Length)); // 700 in -width=700
        }
    }

    /// <summary>
    /// Returns the value of an argument
    /// </summary>
    private T FindArgument<T>(string argumentName, T defaultValue)
    {
        argumentName = argumentName.ToLower();
        T result = defaultValue;
        if (Arguments == null) { return result; }

        if (!Arguments.ContainsKey(argumentName)) { return result; }

        try
        {
            if (typeof (T).IsEnum)
            {
                result = (T) Enum.Parse(typeof (T), Arguments[argumentName]);
            }
            else
            {
                result = (T) Convert.ChangeType(Arguments[argumentName], typeof (T));
            }
        }
        catch (Exception)
        {
            // For example, "-width=abc" read as int returns the default.
            result = defaultValue;
        }

        return result;
    }

    #region Interface

    string[] ICommandLineArguments.UnrecognizedArguments => UnrecognizedArguments.ToArray();

    T ICommandLineArguments.GetArgumentValue<T>(string argumentName, T defaultValue)
    {
        return FindArgument<T>(argumentName, defaultValue);
    }

    #endregion
}
