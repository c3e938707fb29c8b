namespace Core.Shared.Interfaces.MediaService.Models
{
    /// <summary>
    /// The kind of a device that a file repository offers.
    /// </summary>
    /// <remarks>
    /// The files name kinds under three schemes: DeviceUtils produces them, DeviceTypeFormatter
    /// labels them, BrowseViewModel.FillDevices lists them. Names of one kind are aliases, so every
    /// device DeviceUtils finds gets its own label and is listed. Two names of one value may not
    /// share a switch, so only names that never meet in one are aliased:
    /// - HardDisk = FixedDisk (label) = Root (listed: a fixed disk holds a file-system root).
    /// - ThumbDrive = USB (label) = Device (listed: a connected USB device).
    /// - CF = Removable (label and list) = RemovableMedia, so FileRepository keeps polling a card
    ///   drive while it waits for its card; disc drives have a watcher of their own.
    /// - CD = RemovableDisk, which DeviceTypeFormatter deliberately labels as a CD.
    /// </remarks>
    public enum DeviceType
    {
        None,
        HardDisk,
        ThumbDrive,
        CF,
        CD,
        Network,
        Archive,
        Folder,
        Ram,
        Other,
        Search,

        FixedDisk = HardDisk,
        Root = HardDisk,
        USB = ThumbDrive,
        Device = ThumbDrive,
        Removable = CF,
        RemovableMedia = CF,
        RemovableDisk = CD
    }
}
