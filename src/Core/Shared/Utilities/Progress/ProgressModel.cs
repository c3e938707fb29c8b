using System;
using Core.Shared.Interfaces.Progress;

namespace Core.Shared.Utilities.Progress
{
    /// <summary>
    /// Turns a count of work done out of a total into percentages; reports only when the whole
    /// percentage changes. An unknown total (0 or less) reports 0.
    /// </summary>
    public sealed class ProgressModel
    {
        private long Total { get; set; }
        private Action<ProgressDetails> SetProgress { get; }
        private int LastPercentage { get; set; } = -1;

        public ProgressModel(long total, Action<ProgressDetails> setProgress)
        {
            Total = total;
            SetProgress = setProgress;
        }

        public void Update(long current)
        {
            var percentage = Total <= 0 ? 0 : (int)Math.Min(100, current * 100 / Total);
            if (percentage == LastPercentage)
            {
                return;
            }

            LastPercentage = percentage;
            SetProgress(new ProgressDetails(percentage));
        }

        public void Update(long total, long current)
        {
            Total = total;
            Update(current);
        }
    }
}
