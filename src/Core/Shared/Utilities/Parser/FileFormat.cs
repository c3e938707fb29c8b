namespace Core.Shared.Utilities.Parser
{
    /// <summary>
    /// The column index of each field of a log line; -1 when the file has no such column.
    /// </summary>
    public class FileFormat : Empty
    {
        public int Date { get; set; } = -1;
        public int Time { get; set; } = -1;
        public int Originator { get; set; } = -1;
        public int ClassName { get; set; } = -1;
        public int Audience { get; set; } = -1;
        public int Severity { get; set; } = -1;
        public int ProcessId { get; set; } = -1;
        public int ThreadId { get; set; } = -1;
        public int Message { get; set; } = -1;
        public int NumberOfFields { get; set; }
    }
}
