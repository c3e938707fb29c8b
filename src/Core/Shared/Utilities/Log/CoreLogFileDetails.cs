using Core.Shared.Interfaces.Log;
using Core.Shared.Utilities.Parser;

namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// Details of a Core text log file, with the column layout read from its header.
    /// </summary>
    public class CoreLogFileDetails : LogFileDetails
    {
        /// <summary>
        /// Null until the header has been read.
        /// </summary>
        public FileFormat FileFormat { get; set; }
    }
}
