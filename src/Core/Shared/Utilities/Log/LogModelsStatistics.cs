/*
 * Builds a text summary of how often one message was logged. GetSummaryAsync posts the work to the
 * dispatcher at Background priority. The scan keeps entries with the same class name and message,
 * sorts them by time, and reports the count, then the first and last times when there are two or
 * more, and the average gap and its standard deviation when there are three or more. Disposal sets
 * Stop, which cuts the scan short and makes the result an empty string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Log;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Process;

namespace Core.Shared.Utilities.Log
{
    public sealed class LogModelsStatistics : DisposableObjectBase
    {
        private IDispatcher Dispatcher { get; }

        /// <summary>
        /// Set by the disposal action and read during the scan.
        /// </summary>
        private bool Stop { get; set; } = false;

        private LogModelsStatistics() : base() { }

        public LogModelsStatistics(IDisposeStack disposeStack, IDispatcher dispatcher) : base(disposeStack)
        {
            Dispatcher = dispatcher;

            DisposeStack.Push(new DisposableAction(() => Stop = true));
        }

        public Task<string> GetSummaryAsync(ICollection<ILogModel> logModels, ILogModel logModel)
        {
            return Dispatcher.PostAsync(() => GetLogMessageStatistics(logModels, logModel), DispatcherPriority.Background);
        }

        private string GetLogMessageStatistics(IEnumerable<ILogModel> logModels, ILogModel logModel)
        {
            var stopWatch = Stopwatch.StartNew();
            // TakeWhile stops taking further entries once Stop becomes true.
            var selectedLogModels = logModels
                .TakeWhile(_ => Stop == false)
                .InParallel(HostingEnvironment.MaxDegreeOfParallelism)
                .Where(candidate => candidate.ClassName == logModel.ClassName && candidate.Message == logModel.Message)
                .OrderBy(x => x.TimeStamp)
                .ToList();
            stopWatch.Stop();

            // A cancelled scan returns an empty string rather than partial counts.
            if (Stop)
            {
                return string.Empty;
            }

            var statistics = Strings.string_LoggedTimes.FormatInvariant(selectedLogModels.Count);
            if (selectedLogModels.Count > 1)
            {
                // The list is already sorted by time, so these are its first and last entries.
                var first = selectedLogModels.Min(x => x.TimeStamp);
                var last = selectedLogModels.Max(x => x.TimeStamp);
                statistics += " " + Strings.string_LoggedFirstLast.FormatInvariant(first.ToString(CultureInfo.CurrentUICulture), last.ToString(CultureInfo.CurrentUICulture));
            }

            // Three entries give at least two gaps; for entries at 0, 10 and 30 seconds the gaps
            // are 10 and 20 seconds, so the average is 15 seconds and the standard deviation 5
            // seconds.
            if (selectedLogModels.Count > 2)
            {
                statistics += " " + Strings.string_Label_AverageInterval + " " + TimeSpanFormatter.Format(GetAverageInterval(selectedLogModels)) + ", " + Strings.string_Label_StandardDeviation + " " + TimeSpanFormatter.Format(GetStandardDeviation(selectedLogModels)) + ".";
            }

            return statistics;
        }

        public static TimeSpan GetAverageInterval(IList<ILogModel> logModels)
        {
            // Needs at least two entries; with fewer the gap list is empty and Average throws
            // InvalidOperationException. The tick average is truncated to a whole tick.
            return TimeSpan.FromTicks((long)GetIntervalsInTicks(logModels).Average());
        }

        public static TimeSpan GetStandardDeviation(IList<ILogModel> logModels)
        {
            var intervals = GetIntervalsInTicks(logModels);
            var avg = intervals.Average();
            // Population standard deviation: the squared deviations are averaged over the number
            // of gaps, not that number minus one.
            return TimeSpan.FromTicks((long)Math.Sqrt(intervals.Average(v => Math.Pow(v - avg, 2))));
        }

        /// <summary>
        /// Gaps are taken between neighbours in list order, so the list must be sorted by time or
        /// gaps come out negative.
        /// </summary>
        private static List<long> GetIntervalsInTicks(IList<ILogModel> selectedLogModels)
        {
            var selectedIntervalInTicks = new List<long>();
            for (var index = 1; index < selectedLogModels.Count; index++)
            {
                selectedIntervalInTicks.Add((selectedLogModels[index].TimeStamp - selectedLogModels[index - 1].TimeStamp).Ticks);
            }

            return selectedIntervalInTicks;
        }
    }
}
