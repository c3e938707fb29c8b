using System;

namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// A placeholder log entry whose message always reports that the entries of its file are being
    /// skipped.
    /// </summary>
    public sealed class FallbackLogModel : LogModel
    {
        public override string Message => "Too many messages, skipping " + FileName + ".";

        public FallbackLogModel(int fileNameIndex, DateTime timeStamp) : base(fileNameIndex, timeStamp) { }
    }
}
