/*
 * Holds fixed shared values: two placeholder strings, a posting partition size of 200, a favorites
 * root path and a ten-second time span.
 */
using System;
using Core.Shared.Interfaces.MediaService.Models;

namespace Core.Shared.Utilities
{
    public static class Constants
    {
        public static string NoName => "<no name>";

        public static string Unknown => "<unknown>";

        public static int OptimalPartitionSizeForPosting => 200;

        public static string FavoritesRootPath => "Favorites:\\";
        public static TimeSpan TimeStampHistory { get; } = TimeSpan.FromSeconds(10);
    }
}
