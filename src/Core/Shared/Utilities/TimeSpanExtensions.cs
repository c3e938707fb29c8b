using System;

namespace Core.Shared.Utilities
{
    /// <summary>
    /// Defines extensions on the <see cref="TimeSpan"/> type.
    /// </summary>
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Returns whether the given timespan is equal to zero,
        /// </summary>
        /// <param name="timeSpan">The timespan to verify.</param>
        /// <returns>True if the timespan is zero; false otherwise.</returns>
        public static bool IsZero(this TimeSpan timeSpan)
        {
            // Only an exact zero matches; a single tick counts as non-zero.
            return timeSpan == TimeSpan.Zero;
        }
    } 
}
