/*
 * String helpers for null-tolerant checks, invariant-culture formatting and parsing, UTF-8 byte
 * conversion and delimited text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Core.Shared.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        /// <summary>
        /// The invariant culture makes output the same on every machine; for example, 1.5 formats
        /// as "1.5" and never as "1,5".
        /// </summary>
        public static string FormatInvariant(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

        /// <summary>
        /// A null value gives false; the match is ordinal and ignores case, so culture rules play
        /// no part.
        /// </summary>
        public static bool ContainsIgnoreCase(this string value, string part) => value != null && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        public static bool CompareIgnoreCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ordinal and case-sensitive; a null value gives false.
        /// </summary>
        public static bool HasPrefix(this string value, string prefix) => value != null && value.StartsWith(prefix, StringComparison.Ordinal);

        /// <summary>
        /// At most the first length characters.
        /// </summary>
        public static string Left(this string value, int length) => value == null || value.Length <= length ? value : value.Substring(0, length);

        /// <summary>
        /// 0 when the text is not a whole number.
        /// </summary>
        public static int ToInt(this string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;

        /// <summary>
        /// Split keeps empty entries: "a,,b" gives "a", "" and "b", and an empty string gives one
        /// empty entry.
        /// </summary>
        public static IEnumerable<string> FromDelimitedString(this string value, char delimiter) => value.Split(delimiter);

        /// <summary>
        /// Null passes through as null; the bytes are UTF-8, matching FromByteString.
        /// </summary>
        public static byte[] ToByteString(this string value) => value == null ? null : Encoding.UTF8.GetBytes(value);

        /// <summary>
        /// This reverses ToByteString, and null stays null.
        /// </summary>
        public static string FromByteString(this byte[] value) => value == null ? null : Encoding.UTF8.GetString(value);

        /// <summary>
        /// Keeps letters, digits, '-' and '_', so the text can be part of a file name.
        /// </summary>
        public static string RemoveSpecialCharacters(string value) => new(value.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
    }
}
