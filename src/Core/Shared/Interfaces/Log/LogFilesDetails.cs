using System.Collections.Generic;
using System.Linq;

namespace Core.Shared.Interfaces.Log
{
    /// <summary>
    /// The entries a viewer read, with the details of every file it follows. Both are copied, so
    /// the viewer may reuse its own collections.
    /// </summary>
    public class LogFilesDetails
    {
        public ICollection<ILogModel> LogModels { get; }
        public ICollection<LogFileDetails> LogFileDetails { get; }

        public LogFilesDetails(IEnumerable<ILogModel> logModels, IEnumerable<LogFileDetails> logFileDetails)
        {
            LogModels = logModels.ToList();
            LogFileDetails = logFileDetails.ToList();
        }

        public static implicit operator LogFilesDetails((IEnumerable<ILogModel> logModels, IEnumerable<LogFileDetails> logFileDetails) args)
            => new(args.logModels, args.logFileDetails);
    }
}
