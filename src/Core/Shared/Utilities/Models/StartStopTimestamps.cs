/*
 * Records UTC start and stop times from a high-resolution clock. Elapsed is the stop time minus
 * the start time.
 */
namespace Core.Shared.Utilities.Models
{
	using System;
	using Core.Shared.Utilities.DateTimeZone;

	public class StartStopTimestamps
	{
		public DateTime StartedAtInUTC { get; private set; }
		public DateTime StoppedAtInUTC { get; private set; }
		public TimeSpan Elapsed => StoppedAtInUTC - StartedAtInUTC;

		public void Start()
		{
			StartedAtInUTC = HighResolutionDateTime.NowInUTC;
			// The stop time is reset to default, so Elapsed is a large negative span until Stop is
			// called.
			StoppedAtInUTC = default;
		}

		public void Stop()
		{
			StoppedAtInUTC = HighResolutionDateTime.NowInUTC;
		}
	}
}
