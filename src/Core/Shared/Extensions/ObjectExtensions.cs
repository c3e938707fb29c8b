/*
 * Guards an argument by throwing ArgumentNullException with the given parameter name when the
 * value is null.
 */
using System;

namespace Core.Shared.Extensions
{
    public static class ObjectExtensions
    {
        public static void ThrowWhenNull(this object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
