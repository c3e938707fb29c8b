/*
 * Turns a DeviceType value into a localized display string from the Strings resources, through one
 * switch that returns a fixed resource entry for each of six known kinds.
 */
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Translations;

namespace Core.Shared.Utilities
{
    /// <summary>
    /// Provides device type formatting logic.
    /// </summary>
    public static class DeviceTypeFormatter
    {
        /// <summary>
        /// Formats the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The formatted string.</returns>
        public static string Format(this DeviceType type)
        {
            switch (type)
            {
                // RemovableDisk returns the string_CD entry, not the string_Removable entry that
                // the Removable case below uses.
                case DeviceType.RemovableDisk:

                    return Strings.string_CD;

                case DeviceType.FixedDisk:

                    return Strings.string_Harddisk;

                case DeviceType.Network:

                    return Strings.string_Network;

                case DeviceType.Removable:

                    return Strings.string_Removable;

                case DeviceType.USB:

                    return Strings.string_USB;

                case DeviceType.Archive:

                    return Strings.string_Archive;

                // Any value not listed above, including one cast from an undefined number, gets
                // the string_Unknown entry.
                default:

                    return Strings.string_Unknown;
            }
        }
    }
}
