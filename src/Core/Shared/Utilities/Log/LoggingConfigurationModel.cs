/*
 * Log parsing settings: column length cap (65536 by default) and time-zone handling.
 */
namespace Core.Shared.Utilities.Log
{
    public sealed class LoggingConfigurationModel
    {
        public int MaxColumnSize { get; set; } = 1 << 16;

        public bool IgnoreTimeZone { get; set; }
    }
}
