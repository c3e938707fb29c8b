/*
 * Lists local drives as DeviceModel entries, giving each a device type, label, size and free
 * space. GetDevices first asks WMI for the drive letters that sit on USB disk drives, then walks
 * DriveInfo.GetDrives and uses that letter list to pick each drive's type. Drives with no type
 * come back as the shared empty model and are filtered out. For the rest, volume details are read
 * on a worker task that the caller waits on for at most one second. An optional observer gets each
 * model as it is built, then a completion call. Exceptions are swallowed, so callers may get
 * partial or empty lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Translations;

namespace Core.Shared.Utilities.MediaService
{
    public static class DeviceUtils
    {
        public static ICollection<DeviceModel> GetDevices(IObserver<DeviceModel>? observer)
        {
            // The USB letter list must be built before the drive scan, because classifying each
            // drive depends on it.
            return ScanAvailableDevices(FindFixedDrivesWhichAreUSB(), observer);
        }

        private static ICollection<string> FindFixedDrivesWhichAreUSB()
        {
            var list = new List<string>();

            // If WMI fails, the letters gathered so far are still returned, and drives not in the
            // list are typed only by DriveType.
            try
            {
                // Follows the WMI chain from USB disk drive to partition to logical disk,
                // collecting each logical disk's Name, such as "E:".
                using (var search = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB'"))
                {
                    foreach (var diskManagementObject in search.Get())
                    {
                        var managementObject = (ManagementObject)diskManagementObject;
                        foreach (var partitionManagementObject in managementObject.GetRelated("Win32_DiskPartition"))
                        {
                            var diskPartitionManagementObject = (ManagementObject)partitionManagementObject;
                            foreach (var logicalDiskManagementObject in diskPartitionManagementObject.GetRelated("Win32_LogicalDisk"))
                            {
                                // Trimming the colon leaves bare letters, so "E:" becomes "E" and
                                // matches the single letter taken from each drive's root in
                                // GetDeviceModel.
                                list.Add(logicalDiskManagementObject["Name"].ToString().TrimEnd(':'));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Be silent
            }

            return list;
        }

        private static ICollection<DeviceModel> ScanAvailableDevices(ICollection<string> fixedDrivesWhichAreUSB, IObserver<DeviceModel>? observer)
        {
            var list = new List<DeviceModel>();
            
            try
            {
                // Each drive becomes a model; models built for untyped drives are the empty
                // instance and are dropped here.
                list.AddRange(DriveInfo.GetDrives().Select(driveInfo => GetDeviceModel(driveInfo, fixedDrivesWhichAreUSB, observer)).Where(deviceModel => !((Empty)deviceModel).IsEmpty));
            }
            catch (Exception)
            {
                // Ignore
            }

            // This call comes after the try block, so the observer is completed even when the
            // drive scan threw.
            observer?.OnCompleted();

            return list;
        }

        private static DeviceModel GetDeviceModel(DriveInfo driveInfo, IEnumerable<string> fixedDrivesWhichAreUSB, IObserver<DeviceModel>? observer)
        {
            var rootDirectory = driveInfo.RootDirectory;
            // A root of "D:\" gives "D".
            var driveLetter = rootDirectory.Name.Substring(0, 1);

            var deviceType = DriveTypeToDeviceType(driveInfo, driveLetter, fixedDrivesWhichAreUSB);
            // Unknown, NoRootDirectory and Ram drives stop here, before the observer hears about
            // them.
            if (deviceType == DeviceType.None)
            {
                return Empty<DeviceModel>.Instance;
            }

            // The Id is a new GUID on every scan, so the same drive gets a different Id each time.
            var deviceModel = new DeviceModel
            {
                Id = Guid.NewGuid().ToString(),
                Type = deviceType,
                RootPath = rootDirectory.FullName,
            };

            using (var cancellationTokenSurfaceAdapter = new CancellationTokenSource())
            {
                // If the worker has not finished within one second, Wait throws on the cancelled
                // token. The catch then leaves MediaPresent false and the size fields at zero.
                // Only the wait is abandoned; the worker task keeps running, since its lambda
                // never checks the token.
                cancellationTokenSurfaceAdapter.CancelAfter(TimeSpan.FromSeconds(1));
                var task = GetDeviceModelAsync(driveInfo, cancellationTokenSurfaceAdapter.Token);
                try
                {
                    task.Wait(cancellationTokenSurfaceAdapter.Token);

                    deviceModel.MediaPresent = task.Result.MediaPresent;
                    deviceModel.Label = task.Result.Label;
                    deviceModel.SizeInBytes = task.Result.SizeInBytes;
                    deviceModel.FreeSpaceInBytes = task.Result.FreeSpaceInBytes;
                }
                catch (Exception)
                {
                    // This might cause a hang up of the UI - i.e. try to prevent this from occurring
                }
            }

            // This covers both a drive that is not ready and a timed-out read. Network drives get
            // the not-available text; all other types get not-inserted.
            if (!deviceModel.MediaPresent)
            {
                deviceModel.Label = deviceType == DeviceType.Network ? Strings.string_NotAvailable : Strings.string_NotInserted;
            }

            // The observer is notified on the scanning thread, once per kept drive, before the
            // list is returned.
            observer?.OnNext(deviceModel);

            return deviceModel;
        }

        private static Task<DeviceModel> GetDeviceModelAsync(DriveInfo driveInfo, CancellationToken cancellationToken)
        {
            // NOTE: If media not inserted, this will throw an exception so be prepared
            return Task.Run(() =>
            {
                var deviceModel = new DeviceModel();

                try
                {
                    // When the drive is not ready, the model returns early with a null label and
                    // zero sizes.
                    deviceModel.MediaPresent = driveInfo.IsReady;
                    if (!deviceModel.MediaPresent)
                    {
                        return deviceModel;
                    }

                    // If a later read throws, the fields already set are kept. For example, a
                    // failure on TotalSize leaves MediaPresent true and the label set, with both
                    // sizes still 0.
                    deviceModel.Label = driveInfo.VolumeLabel;
                    deviceModel.SizeInBytes = (ulong)driveInfo.TotalSize;
                    deviceModel.FreeSpaceInBytes = (ulong)driveInfo.AvailableFreeSpace;
                }
                catch
                {
                    // Be silent
                }

                return deviceModel;
            }, cancellationToken);
        }

        private static DeviceType DriveTypeToDeviceType(DriveInfo driveInfo, string driveLetter, IEnumerable<string> fixedDrivesWhichAreUSB)
        {
            switch (driveInfo.DriveType)
            {
                case DriveType.Removable:
                    // A removable drive whose letter is in the USB list is a ThumbDrive; any other
                    // removable drive is CF.
                    return fixedDrivesWhichAreUSB.Any(item => item.Contains(driveLetter)) ? DeviceType.ThumbDrive : DeviceType.CF;
                case DriveType.Fixed:
                    // A fixed drive whose letter is in the USB list is also a ThumbDrive;
                    // otherwise it is a HardDisk.
                    return fixedDrivesWhichAreUSB.Any(item => item.Contains(driveLetter)) ? DeviceType.ThumbDrive : DeviceType.HardDisk;
                case DriveType.Network:
                    return DeviceType.Network;
                case DriveType.CDRom:
                    return DeviceType.CD;
            }

            return DeviceType.None;
        }
    }
}
