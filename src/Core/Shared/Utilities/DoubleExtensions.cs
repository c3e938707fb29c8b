using System;

namespace Core.Shared.Utilities
{
    /// <summary>
    /// Defines extension on the double type.
    /// </summary>
    public static class DoubleExtensions
    {
        /// <summary>
        /// Represents the precision to use in floating point comparisons.
        /// </summary>
        public static readonly double DoublePrecision = 0.00001;

        /// <summary>
        /// Returns whether or not the current instance equals the specified value within the precision.
        /// </summary>
        /// <param name="a">The current value.</param>
        /// <param name="b">The value to make the comparison to.</param>
        /// <returns>
        /// True if both values are equal; false otherwise.
        /// </returns>
        public static bool Is(this double a, double b)
        {
            // The comparison uses an absolute tolerance of 0.00001, no matter how large the values
            // are. NaN never compares equal, not even to itself.
            return Math.Abs(a - b) < DoublePrecision;
        }

        /// <summary>
        /// Returns whether or not the current instance is 0.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <returns>
        /// True if the value is 0; false otherwise.
        /// </returns>
        public static bool IsZero(this double value)
        {
            // This is an exact comparison with no tolerance, so 1e-20 is not zero. Equals also
            // treats -0.0 as zero.
            return value.Equals(0d);
        }
    }
}
