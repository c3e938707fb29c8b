/*
 * Keeps one percentage per item in a dictionary that every access locks, and on each update
 * reports the plain mean of all stored percentages through the callback. Added items start at 0
 * and pull the average down until they report. Complete reports 100 whatever values are stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Shared.Interfaces.Progress;

namespace Core.Shared.Utilities.Progress
{
    /// <summary>
    /// Reports the average progress of several items that progress on their own, e.g. files read
    /// in parallel.
    /// </summary>
    public sealed class CombinedProgress<T>
    {
        private Dictionary<T, double> Percentages { get; } = new();
        private Action<ProgressDetails> SetProgress { get; }

        public CombinedProgress(Action<ProgressDetails> setProgress)
        {
            SetProgress = setProgress;
        }

        public CombinedProgress(IEnumerable<T> items, Action<ProgressDetails> setProgress) : this(setProgress)
        {
            foreach (var item in items)
            {
                AddItem(item);
            }
        }

        public void AddItem(T item)
        {
            lock (Percentages)
            {
                Percentages[item] = 0;
            }
        }

        public void Update(T item, double percentage)
        {
            double average;
            lock (Percentages)
            {
                // The indexer also adds an item that was never added, so it joins the average;
                // e.g. items at 0 and 50, then a new item set to 100, give (0+50+100)/3 = 50.
                Percentages[item] = percentage;
                average = Percentages.Values.Average();
            }

            // The callback runs outside the lock, so reports from parallel updates can arrive in a
            // different order than their averages were taken.
            SetProgress(new ProgressDetails(average));
        }

        public void Complete() => SetProgress(new ProgressDetails(100));
    }
}
