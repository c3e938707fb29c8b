using System;
using System.Collections.Generic;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Log;
using Core.Shared.Utilities.Generics;
using Core.Shared.Utilities.Parser;

namespace Core.Shared.Utilities.Log
{
    public sealed class LogViewerModelDetails
    {
        /// <summary>
        /// Default separator used when splitting a log line into fields.
        /// </summary>
        public char LogMessageSplitCharacter { get; set; } = ',';

        public char FileNamePrefixStopsAt { get; set; } = '_';

        public string Description { get; set; }
        public string SupportedExtension { get; set; }

        public bool CanReturnActiveFiles { get; set; }
        public bool DelayedStart { get; set; }
    }

    /// <summary>
    /// Reader for .txt logs: delegates format detection and line parsing to the shared
    /// configuration and utility helpers.
    /// </summary>
    public sealed class LogViewerModel : LogViewerModel<CoreLogFileDetails>
    {
        public LogViewerModel
        (
            IDisposeStack disposeStack,
            string parentId,
            CompositeCounter activeLogModelsCounter,
            int maxColumnSize,
            bool ignoreTimeZone
        )
            : base(disposeStack, parentId, new LogViewerModelDetails
                {
                    Description = "Core text log reader (*.txt)",
                    SupportedExtension = ".txt",
                    CanReturnActiveFiles = true,
                    DelayedStart = false
                },
                activeLogModelsCounter,
                maxColumnSize,
                ignoreTimeZone
            )
        {
        }

        /// <summary>
        /// Returns true once the file has a format, reusing the format from an earlier line instead
        /// of detecting it again.
        /// </summary>
        protected override bool DetectFileFormat(CoreLogFileDetails logFileDetails, IList<string> logLineSplit)
        {
            if (logFileDetails.FileFormat != null)
                return true;

            var detectedFileFormat = FileFormatConfiguration.Detect(logLineSplit);
            // An empty result means the split line matched no known layout, so the file stays
            // unformatted and a later line can try again.
            if (detectedFileFormat.IsEmpty)
                return false;
            
            // The field count is copied with the format so both are set in the same step and never
            // disagree.
            logFileDetails.FileFormat = detectedFileFormat;
            logFileDetails.NumberOfFields = detectedFileFormat.NumberOfFields;

            return true;
        }

        /// <summary>
        /// Same input and factory as Parse, but routed to the preview parse helper.
        /// </summary>
        protected override ILogModel ParseForPreview
        (
            IList<string> logLineSplit,
            CoreLogFileDetails logFileDetails,
            Func<(int messageId, DateTime localTimestamp), ILogModel> createLogModelFunc    
        )
        {
            return LogModelUtils.ParseForPreview(logLineSplit, logFileDetails, createLogModelFunc);
        }

        protected override ILogModel Parse
        (
            IList<string> logLineSplit,
            CoreLogFileDetails logFileDetails,
            Func<(int messageId, DateTime localTimestamp), ILogModel> createLogModelFunc
        )
        {
            return LogModelUtils.Parse(logLineSplit, logFileDetails, createLogModelFunc);
        }
    }
}
