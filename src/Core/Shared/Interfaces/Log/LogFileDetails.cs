using System;

namespace Core.Shared.Interfaces.Log
{
    /// <summary>
    /// What a viewer knows of one log file: where it has read up to, and counters of its entries.
    /// </summary>
    public class LogFileDetails : Empty
    {
        public string FileName { get; set; }
        public string Publisher { get; set; }
        public int FileNameIndex { get; set; }
        public bool IgnoreTimeZone { get; set; }
        public int NrOfLogModels { get; set; }
        public int NrOfWarnings { get; set; }
        public int NrOfErrors { get; set; }
        public int NrOfFatals { get; set; }
        public DateTime MinimumTimeStamp { get; set; }
        public DateTime MaximumTimeStamp { get; set; }
        public DateTime LastTimeStamp { get; set; }
        public long Position { get; set; }
        public int NumberOfFields { get; set; }
    }
}
