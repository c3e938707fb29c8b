/*
 * Lists how much time precision a formatted date-time shows.
 */
namespace Core.Shared.Utilities.Formatters;

public enum DateTimeFormatOptions
{
    Unknown,
    ShowSeconds,
    ShowMilliseconds
}
