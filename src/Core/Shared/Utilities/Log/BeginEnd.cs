/*
 * Brackets a piece of work with log entries: the constructor writes a begin entry and keeps its
 * time, and disposal writes an end entry with the elapsed time, optionally followed by a
 * caller-supplied text computed from that time span.
 */
using System;
using Core.Shared.Interfaces.Log;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.DateTimeZone;

namespace Core.Shared.Utilities.Log
{
    public sealed class BeginEnd : DisposableObjectBase
    {
        private ILog Log { get; }

        private string Message { get; }

        private Func<TimeSpan, string> AdditionalMessageBasedOnPerformance { get; }

        private DateTime StartedAtInUTC { get; }

        public BeginEnd(ILog log, string message, Func<TimeSpan, string> additionalMessageBasedOnPerformance = default)
        {
            Log = log;
            Message = message;
            AdditionalMessageBasedOnPerformance = additionalMessageBasedOnPerformance;

            // The start time is whatever log.Begin returns, not the time read here; DebugLog, for
            // example, hands back the timestamp it was given.
            StartedAtInUTC = log.Begin(HighResolutionDateTime.NowInUTC, message);
            // End runs when the dispose stack is disposed, so the end entry appears only after
            // disposal.
            DisposeStack.Push(new DisposableAction(End));
        }

        private void End()
        {
            var performance = HighResolutionDateTime.NowInUTC - StartedAtInUTC;
            var message = Message + " Elapsed Time: " + TimeSpanFormatter.Format(performance);
            if (AdditionalMessageBasedOnPerformance != default)
            {
                message = message + " " + AdditionalMessageBasedOnPerformance(performance);
            }

            Log.WriteEnd(message);
        }
    }
}
