/*
 * Which device details a header shows: label, root path or both.
 */
namespace Core.Shared.Utilities.Browse;

public enum DeviceHeaderDetails
{
    Unknown,
    Label,
    RootPath,
    LabelAndRootPath
}
