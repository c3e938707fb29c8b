namespace Core.Shared.Interfaces.MediaService.Models
{
    /// <summary>
    /// A device of a file repository: a drive, an archive or a virtual root such as favourites.
    /// </summary>
    public class DeviceModel : Empty
    {
        /// <summary>
        /// Made anew on every scan, so it takes no part in IsSameAs or Equals.
        /// </summary>
        public string Id { get; set; }
        public string Label { get; set; }
        public string RootPath { get; set; }
        public DeviceType Type { get; set; }
        public bool MediaPresent { get; set; }
        public bool IsReadOnly { get; set; }
        public ulong SizeInBytes { get; set; }
        public ulong FreeSpaceInBytes { get; set; }

        /// <summary>
        /// True when both describe the same device, which a root path names.
        /// </summary>
        public bool IsSameAs(DeviceModel other) => other != null && string.Equals(RootPath, other.RootPath);

        /// <summary>
        /// Equal when every value but Id is equal, so a scan that finds a device unchanged does
        /// not count as an update.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is DeviceModel other
            && IsEmpty == other.IsEmpty
            && string.Equals(Label, other.Label)
            && string.Equals(RootPath, other.RootPath)
            && Type == other.Type
            && MediaPresent == other.MediaPresent
            && IsReadOnly == other.IsReadOnly
            && SizeInBytes == other.SizeInBytes
            && FreeSpaceInBytes == other.FreeSpaceInBytes;

        public override int GetHashCode() => RootPath?.GetHashCode() ?? 0;
    }
}
