/*
 * Keeps one running count per owner key and a total across all owners, with an optional ceiling
 * that stops further increments. Every change happens under a lock on the dictionary and
 * recomputes Value as the sum of all entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Shared.Utilities.Generics
{
	public sealed class CompositeCounter
	{
		public long Value { get; private set; }

		public long this[string owner]
		{
			get
			{
				lock (Counters)
				{
					// Reading an owner that was never set or incremented throws
					// KeyNotFoundException.
					return Counters[owner];
				}
			}
			set
			{
				lock (Counters)
				{
					Counters[owner] = value;
					Value = Combined();
				}
			}
		}

		private long Combined()
		{
			return Counters.Values.Sum();
		}

		private Dictionary<string, long> Counters { get; } = new Dictionary<string, long>();
		public long Limit { get; set; } = Int64.MaxValue;

		public bool Increment(string owner)
		{
			lock (Counters)
			{
				// The ceiling is checked against the total, not the owner's own count: with Limit
				// 5 and owners a=3 and b=2, any further Increment returns false.
				if (Value >= Limit)
				{
					return false;
				}

				if (!Counters.ContainsKey(owner))
				{
					Counters[owner] = 0;
				}

				Counters[owner]++;
				Value = Combined();

				return true;
			}
		}

		public void Reset(string owner)
		{
			this[owner] = 0;
		}

		public bool IsWithinLimit()
		{
			return Value <= Limit;
		}
	}
}
