namespace Core.Shared.Utilities.Log
{
    /// <summary>
    /// Records which process, identified by id and name, owns a log file.
    /// </summary>
    public sealed class ActiveLogFile : Empty
    {
        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        public string LogFile { get; set; }

        /// <summary>
        /// Allows a (pid, name, file) tuple to be assigned where an ActiveLogFile is expected.
        /// </summary>
        public static implicit operator ActiveLogFile((int ProcessId, string ProcessName, string LogFile) args)
        {
            return new ActiveLogFile()
            {
                ProcessId = args.ProcessId,
                ProcessName = args.ProcessName,
                LogFile = args.LogFile
            };
        }
    }
}
