/*
 * Extension methods over log entries. They append entries with renumbered indices, render one
 * entry as a comma-joined line, and sort entries by a named column in parallel. They also export
 * entries to numbered text or CSV files, optionally as entries of one zip archive.
 * ExportLoggingAsync runs ExportLogging on a pool thread. ExportLogging filters and orders the
 * entries, splits them into collections and hands each one to ExportToFile. ExportToFile opens its
 * target through PrepareNextFile, writes the header and rows, and reports into a CombinedProgress
 * shared by all files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.Progress;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Process;
using Core.Shared.Utilities.Progress;
using CsvHelper;

// ReSharper disable PossibleMultipleEnumeration

namespace Core.Shared.Utilities
{
    /// <summary>
    /// Contains extension methods for the <see cref="ILogModel"/> interface.
    /// </summary>
    public static class LogModelExtensions
    {
        /// <summary>
        /// Adds the specified log models to the collection.
        /// </summary>
        /// <param name="target">The collection to add the log models to.</param>
        /// <param name="source">The source log models to add.</param>
        /// <typeparam name="TLogModel">The type of the log models.</typeparam>
        public static void AddLogModels<TLogModel>(this ICollection<TLogModel> target, IEnumerable<TLogModel> source)
            where TLogModel : class, ILogModel
        {
            // Each incoming entry is mutated: its Index is overwritten with the target's count
            // just before it is added, so numbering continues from the current size. For example,
            // a target holding 3 entries gives two new entries Index 3 and 4.
            foreach (var logModel in source)
            {
                // Correct the index.
                logModel.Index = target.Count;

                // Add to collection.
                target.Add(logModel);
            }
        }

        /// <summary>
        /// The entry as one comma-separated line, in the column order of the export: the given
        /// properties, or when none is given every column of the header but FileName.
        /// </summary>
        public static string ConvertToString(this ILogModel logModel, params string[] properties)
        {
            // The values are lambdas, so only the columns that pass the filter below are ever
            // formatted. The array order fixes the output order, whatever order the caller lists
            // the properties in.
            var columns = new (string Property, Func<string> Value)[]
            {
                (nameof(ILogModel.TimeStamp), () => logModel.TimeStamp.ToString(LogModelConstants.LogTimeStampFormatWithTimeZone)),
                (nameof(ILogModel.FileName), () => logModel.FileName),
                (nameof(ILogModel.Originator), () => logModel.Originator),
                (nameof(ILogModel.Category), () => logModel.Category),
                (nameof(ILogModel.ClassName), () => logModel.ClassName),
                (nameof(ILogModel.Audience), () => logModel.Audience.ToString()),
                (nameof(ILogModel.Severity), () => logModel.Severity.ToString()),
                (nameof(ILogModel.ProcessId), () => logModel.ProcessId.ToString()),
                (nameof(ILogModel.ThreadId), () => logModel.ThreadId.ToString()),
                (nameof(ILogModel.Message), () => logModel.Message)
            };

            // With no properties given, every column but FileName is kept. Otherwise only columns
            // whose name matches a given string exactly are kept, and unknown names are ignored.
            // For example, ("Message", "Severity") yields "Severity,Message". Values are joined
            // unchanged.
            return string.Join(",", columns
                .Where(column => properties.Length == 0 ? column.Property != nameof(ILogModel.FileName) : properties.Contains(column.Property))
                .Select(column => column.Value()));
        }

        /// <summary>
        /// Exports the log models asynchronously.
        /// </summary>
        /// <param name="logModels">The log models to write to file.</param>
        /// <param name="properties">The properties to export.</param>
        /// <param name="path">The path to save the file at.</param>
        /// <param name="fileName">The name to save the file as.</param>
        /// <param name="csv">Whether export as CSV.</param>
        /// <param name="zip">Whether to zip the exported data.</param>
        /// <param name="flaggedOnly">Whether to export flagged data only.</param>
        /// <param name="cancel">Cancels the export process.</param>
        /// <param name="setProgress">Sets the progress details.</param>
        /// <returns>
        /// The names of the exported files.
        /// </returns>
        /// <typeparam name="TLogModel">The type of the log model.</typeparam>
        public static Task<ICollection<string>> ExportLoggingAsync<TLogModel>(
            this ICollection<TLogModel> logModels,
            string[] properties,
            string path,
            string fileName,
            bool csv,
            bool zip,
            bool flaggedOnly,
            Func<bool> cancel,
            Action<ProgressDetails> setProgress)
            where TLogModel : class, ILogModel
        {
            // Any exception thrown by ExportLogging surfaces through the returned task rather than
            // at this call.
            return Task.Run(() =>
            {
                // Hold time.
                var watch = Stopwatch.StartNew();

                // Export.
                var result = logModels.ExportLogging(properties, path, fileName, csv, zip, flaggedOnly, cancel, setProgress);

                // Stop the watch.
                watch.Stop();

                return result;
            });
        }

        /// <summary>
        /// Sorts the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="sortingKey">The sorting key.</param>
        /// <param name="sortDescending">Whether to sort descending.</param>
        /// <param name="maxDegreeOfParallelism">The max degree of parallelism.</param>
        /// <returns>The sorted list.</returns>
        public static IList<TLogModel> Sort<TLogModel>(
            this IEnumerable<TLogModel> source,
            string sortingKey,
            bool sortDescending,
            int maxDegreeOfParallelism)
            where TLogModel : class, ILogModel
        {
            // Only the primary key follows the requested direction. The TimeStamp tie-breaker in
            // both helpers is always ascending.
            return sortDescending
                ? source.SortDescending(sortingKey, maxDegreeOfParallelism)
                : source.SortAscending(sortingKey, maxDegreeOfParallelism);
        }

        /// <summary>
        /// The key is matched case-sensitively against property names. Every key but TimeStamp
        /// sorts by that column and then by TimeStamp. TimeStamp and any unrecognised key sort by
        /// TimeStamp alone. ToList materialises the result so the caller gets an indexable list.
        /// </summary>
        private static IList<TLogModel> SortAscending<TLogModel>(
            this IEnumerable<TLogModel> source,
            string sortingKey,
            int maxDegreeOfParallelism)
            where TLogModel : class, ILogModel
        {
            switch (sortingKey)
            {
                case "TimeStamp":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.TimeStamp).ToList();
                case "Originator":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.Originator).ThenBy(x => x.TimeStamp).ToList();
                case "Category":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.Category).ThenBy(x => x.TimeStamp).ToList();
                case "ClassName":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.ClassName).ThenBy(x => x.TimeStamp).ToList();
                case "Audience":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.Audience).ThenBy(x => x.TimeStamp).ToList();
                case "Severity":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.Severity).ThenBy(x => x.TimeStamp).ToList();
                case "ProcessId":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.ProcessId).ThenBy(x => x.TimeStamp).ToList();
                case "ThreadId":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.ThreadId).ThenBy(x => x.TimeStamp).ToList();
                case "Message":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.Message).ThenBy(x => x.TimeStamp).ToList();
                case "FileName":
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.FileName).ThenBy(x => x.TimeStamp).ToList();
                default:
                    return source.InParallel(maxDegreeOfParallelism).OrderBy(x => x.TimeStamp).ToList();
            }
        }

        /// <summary>
        /// For example, with key Severity, two entries of equal severity at 10:00 and 09:00 come
        /// out as 09:00 then 10:00, because ThenBy still ascends.
        /// </summary>
        private static IList<TLogModel> SortDescending<TLogModel>(
            this IEnumerable<TLogModel> source,
            string sortingKey,
            int maxDegreeOfParallelism)
            where TLogModel : class, ILogModel
        {
            switch (sortingKey)
            {
                case "TimeStamp":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.TimeStamp).ToList();
                case "Originator":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.Originator).ThenBy(x => x.TimeStamp).ToList();
                case "Category":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.Category).ThenBy(x => x.TimeStamp).ToList();
                case "ClassName":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.ClassName).ThenBy(x => x.TimeStamp).ToList();
                case "Audience":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.Audience).ThenBy(x => x.TimeStamp).ToList();
                case "Severity":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.Severity).ThenBy(x => x.TimeStamp).ToList();
                case "ProcessId":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.ProcessId).ThenBy(x => x.TimeStamp).ToList();
                case "ThreadId":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.ThreadId).ThenBy(x => x.TimeStamp).ToList();
                case "Message":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.Message).ThenBy(x => x.TimeStamp).ToList();
                case "FileName":
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.FileName).ThenBy(x => x.TimeStamp).ToList();
                default:
                    return source.InParallel(maxDegreeOfParallelism).OrderByDescending(x => x.TimeStamp).ToList();
            }
        }

        /// <summary>
        /// Returns one name per written file. These are archive entry names when zipping and full
        /// disk paths otherwise.
        /// </summary>
        private static ICollection<string> ExportLogging<TLogModel>(
            this ICollection<TLogModel> logModels,
            string[] properties,
            string path,
            string fileName,
            bool csv,
            bool zip,
            bool flaggedOnly,
            Func<bool> cancel,
            Action<ProgressDetails> setProgress)
            where TLogModel : class, ILogModel
        {
            // The stack owns the zip archive and disposes it when this method returns. This is why
            // the ToList below must finish every file before the return.
            using var disposeStack = new DisposeStack();

            // The empty placeholder is what PrepareNextFile tests through IsEmpty to choose
            // between writing to disk and adding an archive entry.
            var zipFile = Empty<ZipFile>.Instance;

            if (zip)
            {
                // The archive is placed at path/fileName.zip, and the numbered files become its
                // entries.
                zipFile = ZipFile.CreateNew(disposeStack, System.IO.Path.Combine(path, fileName + ".zip"));
            }

            // The index is incremented before first use, so the first file gets 1 and its name
            // ends in _001.
            var fileIndex = 0;
            var fileIndexToLogModels = new Dictionary<int, ICollection<TLogModel>>();

            // The combined progress is keyed by file index. Every file is registered in the loop
            // below before any export starts.
            var combinedProgress = new CombinedProgress<int>(setProgress);

            var watch = Stopwatch.StartNew();

            // When flaggedOnly is set, unflagged entries are dropped. The rest are ordered by
            // TimeStamp before Partition(100000) groups them, and each group becomes one file
            // under the next index.
            foreach (var logModelCollection in logModels.InParallel(HostingEnvironment.MaxDegreeOfParallelism)
                .Where(logModel => !flaggedOnly || logModel.Flagged)
                .OrderBy(logModel => logModel.TimeStamp)
                .Partition(100000))
            {
                fileIndex++;

                fileIndexToLogModels.Add(fileIndex, logModelCollection);

                combinedProgress.AddItem(fileIndex);
            }

            watch.Stop();

            // When zipping, the degree is forced to 1 because every file writes into the same
            // shared archive. Without zipping, files are written in parallel. Each file reports
            // its percentage under its own key.
            var files = fileIndexToLogModels
                .InParallel(zip ? 1 : HostingEnvironment.MaxDegreeOfParallelism)
                .Select(item => item.Value.ExportToFile(
                    properties,
                    path,
                    fileName,
                    item.Key,
                    zipFile,
                    csv,
                    cancel,
                    progress => combinedProgress.Update(item.Key, progress.Percentage)))
                .ToList();

            return files;
        }

        /// <summary>
        /// Writes one collection to one file. Cancellation is checked before each entry. A
        /// cancelled export breaks out, keeps the header and the rows written so far, and still
        /// returns its name.
        /// </summary>
        private static string ExportToFile<TLogModel>(
            this ICollection<TLogModel> logModels,
            string[] properties,
            string path,
            string fileName,
            int fileIndex,
            ZipFile zipFile,
            bool csv,
            Func<bool> cancel,
            Action<ProgressDetails> setProgress)
            where TLogModel : class, ILogModel
        {
            // Write to file.
            var (pathAndFileName, fileStream, streamWriter, csvWriter) = PrepareNextFile(properties, path, fileName, fileIndex, zipFile, csv);

            // Open file streams.
            using (fileStream)
            using (streamWriter)
            using (csvWriter)
            {
                // Operate log models.
                var writtenLines = new long[1];

                // The total is the collection's count, so progress reaches 100% only when no
                // cancellation happened.
                var progressModel = new ProgressModel(logModels.Count, setProgress);

                foreach (var logModel in logModels)
                {
                    // Stop exports?
                    if (cancel.Invoke())
                    {
                        break;
                    }

                    // A null CSV writer means text mode, in which each entry becomes one line
                    // rendered with the selected properties.
                    if (csvWriter is null)
                    {
                        // Write to line to stream.
                        streamWriter.WriteLine(logModel.ToString(properties));
                    }
                    else
                    {
                        // Write date.
                        if (properties.Contains(nameof(ILogModel.TimeStamp)))
                        {
                            // TimeStamp is split into two CSV fields, a date field here and a
                            // time-with-zone field next.
                            csvWriter?.WriteField(logModel.TimeStamp.ToString(LogModelConstants.LogDateFormat));
                        }

                        // Write time.
                        if (properties.Contains(nameof(ILogModel.TimeStamp)))
                        {
                            csvWriter?.WriteField(logModel.TimeStamp.ToString(LogModelConstants.LogTimeFormatWithTimeZone));
                        }

                        // Write filename.
                        if (properties.Contains(nameof(ILogModel.FileName)))
                        {
                            // The field order in each row is fixed by the sequence of these
                            // checks, not by the order of the properties array.
                            csvWriter?.WriteField(logModel.FileName);
                        }

                        // Write sender.
                        if (properties.Contains(nameof(ILogModel.Originator)))
                        {
                            csvWriter?.WriteField(logModel.Originator);
                        }

                        // Write category.
                        if (properties.Contains(nameof(ILogModel.Category)))
                        {
                            csvWriter?.WriteField(logModel.Category);
                        }

                        // Write class name.
                        if (properties.Contains(nameof(ILogModel.ClassName)))
                        {
                            csvWriter?.WriteField(logModel.ClassName);
                        }

                        // Write audience.
                        if (properties.Contains(nameof(ILogModel.Audience)))
                        {
                            csvWriter?.WriteField(logModel.Audience);
                        }

                        // Write severity.
                        if (properties.Contains(nameof(ILogModel.Severity)))
                        {
                            csvWriter?.WriteField(logModel.Severity);
                        }

                        // Write process id.
                        if (properties.Contains(nameof(ILogModel.ProcessId)))
                        {
                            csvWriter?.WriteField(logModel.ProcessId);
                        }

                        // Write thread id.
                        if (properties.Contains(nameof(ILogModel.ThreadId)))
                        {
                            csvWriter?.WriteField(logModel.ThreadId);
                        }

                        // Write message.
                        if (properties.Contains(nameof(ILogModel.Message)))
                        {
                            csvWriter?.WriteField(logModel.Message);
                        }

                        // Ends the row. This runs even when no property matched, which writes an
                        // empty record.
                        csvWriter?.NextRecord();
                    }

                    // Update progress.
                    progressModel.Update(++writtenLines[0]);
                }

                // The name is returned from inside the using block, so the writers are disposed as
                // the method exits. csvWriter is disposed first and fileStream last.
                return pathAndFileName;
            }
        }

        /// <summary>
        /// Builds the file name, opens the target and writes the header. It returns every writer so
        /// that ExportToFile owns and disposes them. Unused slots stay null.
        /// </summary>
        private static (string PathAndFileName, FileStream FileStream, StreamWriter StreamWriter, CsvWriter CsvWriter) PrepareNextFile(
            string[] properties,
            string path,
            string fileName,
            int fileIndex,
            ZipFile zipFile,
            bool csv)
        {
            // Get path and filename.
            var pathAndFileName = $"{fileName}_{fileIndex:D3}.{(csv ? "csv" : "txt")}";

            // This stays null in zip mode, and a using statement over a null value is allowed.
            FileStream fileStream = default;
            StreamWriter streamWriter = default;

            CsvWriter csvWriter = default;

            // Open file.
            if (!zipFile.IsEmpty)
            {
                // The archive entry name carries no directory, only the numbered file name.
                streamWriter = zipFile.AddFile(pathAndFileName);
            }
            else
            {
                // The name is built as fileName, an underscore, the index padded to at least three
                // digits, and the extension. For example, fileName "log", index 7 and CSV give
                // log_007.csv. Index 1234 gives log_1234.csv.
                pathAndFileName = Path.Combine(path, pathAndFileName);
                // FileMode.Create replaces an existing file of that name. FileShare.None blocks
                // other openers while the file is being written.
                fileStream = new FileStream(pathAndFileName, FileMode.Create, FileAccess.Write, FileShare.None);
                streamWriter = new StreamWriter(fileStream);
            }

            // Create CSV.
            if (csv)
            {
                // The header string is split on commas and written field by field, so header cells
                // go through the same CsvWriter field handling as the data rows.
                csvWriter = new CsvWriter(streamWriter);
                // Write the CSV header.
                foreach (var item in Utilities.Log.LogModelUtils.GetHeader(properties).FromDelimitedString(','))
                {
                    csvWriter.WriteField(item);
                }

                // Ends the header record so the first data row starts on a new line.
                csvWriter.NextRecord();
            }
            else
            {
                // Write the header.
                streamWriter.WriteLine(Utilities.Log.LogModelUtils.GetHeader(properties));
            }

            return (pathAndFileName, fileStream, streamWriter, csvWriter);
        }
    }
}
