using System.Collections.Generic;

namespace Core.Shared.Utilities.Parser
{
    /// <summary>
    /// Recognises the header line of a log file by its column names.
    /// </summary>
    public static class FileFormatConfiguration
    {
        /// <summary>
        /// The empty FileFormat when the fields are not a header with at least Date, Time and
        /// Message.
        /// </summary>
        public static FileFormat Detect(IList<string> fields)
        {
            var fileFormat = new FileFormat
            {
                Date = fields.IndexOf(nameof(FileFormat.Date)),
                Time = fields.IndexOf(nameof(FileFormat.Time)),
                Originator = fields.IndexOf(nameof(FileFormat.Originator)),
                ClassName = fields.IndexOf(nameof(FileFormat.ClassName)),
                Audience = fields.IndexOf(nameof(FileFormat.Audience)),
                Severity = fields.IndexOf(nameof(FileFormat.Severity)),
                ProcessId = fields.IndexOf(nameof(FileFormat.ProcessId)),
                ThreadId = fields.IndexOf(nameof(FileFormat.ThreadId)),
                Message = fields.IndexOf(nameof(FileFormat.Message)),
                NumberOfFields = fields.Count
            };

            return fileFormat.Date < 0 || fileFormat.Time < 0 || fileFormat.Message < 0 ? Empty<FileFormat>.Instance : fileFormat;
        }
    }
}
