/*
 * Keeps per-file log statistics in LogFileDetails. UpdateWithLogModel folds one log entry into the
 * counters and the timestamp range. UpdateWith copies every statistic from another LogFileDetails.
 * ConsolidateDetails pairs entries by FileName and applies UpdateWith from the matching entry of a
 * second collection.
 */
using Core.Shared.Interfaces.Log;

public static class LogFileDetailsExtensions
{
    public static LogFileDetails UpdateWithLogModel(this LogFileDetails logFileDetails, ILogModel logModel)
    {
        // Every entry adds to the total, but only Warning, Error and Fatal have their own
        // counters, so any other severity raises the total alone.
        logFileDetails.NrOfLogModels++;
        if (logModel.Severity == Severity.Warning)
            logFileDetails.NrOfWarnings++;
        else if (logModel.Severity == Severity.Error)
            logFileDetails.NrOfErrors++;
        else if (logModel.Severity == Severity.Fatal)
            logFileDetails.NrOfFatals++;

        // IsSmallerThan treats a minimum of DateTime.MinValue as unset, so the first entry
        // replaces it. For example, a minimum of MinValue and an entry at 10:00 give 10:00, and a
        // later 09:00 entry then gives 09:00. IsGreaterThan treats MaxValue as unset for the
        // maximum in the same way.
        if (logModel.TimeStamp.IsSmallerThan(logFileDetails.MinimumTimeStamp))
            logFileDetails.MinimumTimeStamp = logModel.TimeStamp;

        if (logModel.TimeStamp.IsGreaterThan(logFileDetails.MaximumTimeStamp))
            logFileDetails.MaximumTimeStamp = logModel.TimeStamp;

        return logFileDetails;
    }

    public static LogFileDetails UpdateWith(this LogFileDetails logFileDetails, LogFileDetails other)
    {
        // The copy includes LastTimeStamp, which UpdateWithLogModel never sets, and leaves
        // FileName unchanged.
        logFileDetails.NrOfLogModels = other.NrOfLogModels;
        logFileDetails.NrOfWarnings = other.NrOfWarnings;
        logFileDetails.NrOfErrors = other.NrOfErrors;
        logFileDetails.NrOfFatals = other.NrOfFatals;
        logFileDetails.MinimumTimeStamp = other.MinimumTimeStamp;
        logFileDetails.MaximumTimeStamp = other.MaximumTimeStamp;
        logFileDetails.LastTimeStamp = other.LastTimeStamp;
        return logFileDetails;
    }


    public static void ConsolidateDetails(this System.Collections.Generic.IEnumerable<LogFileDetails> allLogFileDetails,
    System.Collections.Generic.ICollection<LogFileDetails> otherAllLogFileDetails)
    {
        foreach (var logFileDetails in allLogFileDetails)
        {
            // Only the first entry with the same FileName is used, and entries without a match
            // keep their own values.
            var otherLogFileDetails = otherAllLogFileDetails.FirstOrEmpty(x => x.FileName == logFileDetails.FileName);
            if (!otherLogFileDetails.IsEmpty)
                logFileDetails.UpdateWith(otherLogFileDetails);
        }
    }
}
