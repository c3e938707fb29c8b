/*
 * Formats byte counts with 1024-based units; the signed overloads reject negatives, and all
 * overloads widen to ulong.
 */
using System;
using Core.Shared.Translations;

public static class SizeFormatter
{
    static string[] SizeSuffixes { get; } =
        {Strings.string_Bytes, "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"};

    public static string Format(this int value)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(nameof(value), value,
                "Value can't be negative");

        return Format((ulong) value);
    }

    public static string Format(this uint value)
    {
        return Format((ulong) value);
    }

    public static string Format(this long value)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(nameof(value), value,
                "Value can't be negative");

        return Format((ulong) value);
    }

    public static string Format(this ulong value)
    {
        if (value == 0) return $"0 {Strings.string_Bytes}";

        // The unit index is the whole part of the base-1024 log: 1536 gives mag 1 and 1536 / 1024
        // = 1.5, so "1.5 KB". Plain bytes (mag 0) print without decimals, and zero returns early
        // since its log is undefined.
        int mag = (int) Math.Log(value, 1024);
        decimal adjustedSize = (decimal) value / (1L << (mag * 10));

        if (mag == 0)
            return $"{adjustedSize} {SizeSuffixes[mag]}";
        return $"{adjustedSize:n1} {SizeSuffixes[mag]}";
    }
}
