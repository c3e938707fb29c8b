/*
 * Keeps a live list of the machine's storage devices and serves file and directory operations on
 * the local file system. Three queues divide the work. Dispatcher owns the Devices list and runs
 * the file requests. ScanDispatcher runs the startup scan, the WMI watcher setup and a timer that
 * calls Scan(false) at ScanInterval. DispatcherForNotifications receives the added, updated and
 * removed notifications. WMI events only set ScanScheduled, and a later timer tick sees the flag
 * and rescans; devices reported through OnNext are added or updated, while devices missing from a
 * scan's result are removed.
 */
using Core.Shared.Interfaces;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.Models;
using Core.Shared.Interfaces.Notifications;
using Core.Shared.Interfaces.Tasks;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Notifications;
using Core.Shared.Utilities.Process;
using Core.Shared.Utilities.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.MediaService
{
    /// <summary>
    /// Implements IObserver&lt;DeviceModel&gt; so that device enumeration can hand devices back to
    /// it through OnNext.
    /// </summary>
    public class FileRepository : DisposableObjectBase, IFileRepository, IFileRepositoryNotifications, IObserver<DeviceModel>
    {
        #region Private Properties

        private static ILog Log { get; } = LogFactory.GetLog(typeof(FileRepository));

        /// <summary>
        /// Queue on which DeviceAdded, DeviceUpdated and DeviceRemoved are raised at AboveLow
        /// priority, so subscribers are called there rather than on Dispatcher.
        /// </summary>
        private IDispatcher DispatcherForNotifications { get; }

        /// <summary>
        /// Queue whose jobs own Devices, set ScanScheduled and run every IFileRepository file
        /// operation.
        /// </summary>
        private IDispatcher Dispatcher { get; }

        /// <summary>
        /// Runs device scans, the watcher setup and the timer callback, which keeps GetDevices off
        /// Dispatcher.
        /// </summary>
        private IDispatcher ScanDispatcher { get; }

        private ITimer Timer { get; }

        /// <summary>
        /// Set true on Dispatcher by either WMI handler and cleared by Scan; while true, the next
        /// timer tick scans even if no removable device is waiting for media.
        /// </summary>
        private bool ScanScheduled { get; set; }

        /// <summary>
        /// Period of Timer, so a flag set by a WMI event is acted on by a scan within roughly this
        /// delay.
        /// </summary>
        private TimeSpan ScanInterval { get; } = TimeSpan.FromSeconds(3);

        #endregion

        #region Protected Properties

        private Notification<DeviceModel> DeviceAdded { get; } = new Notification<DeviceModel>(nameof(DeviceAdded));

        private Notification<DeviceModel> DeviceUpdated { get; } = new Notification<DeviceModel>(nameof(DeviceUpdated));

        private Notification<DeviceModel> DeviceRemoved { get; } = new Notification<DeviceModel>(nameof(DeviceRemoved));

        /// <summary>
        /// Only read or changed inside Dispatcher jobs; derived classes touching it must keep to
        /// that.
        /// </summary>
        protected List<DeviceModel> Devices { get; } = new List<DeviceModel>();

        #endregion

        #region Constructors

        public FileRepository()
        {
            // Outside the designer this constructor returns at once, leaving all three
            // dispatchers, the timer and the watchers unset.
            if (!HostingEnvironment.RunningInDesigner())
            {
                return;
            }

            // In the designer no watchers or timer are installed and ScanDispatcher stays null;
            // one forced scan runs, which skips the Dispatcher.Invoke check in Scan.
            DispatcherForNotifications = DummyDispatcher.Instance;
            Dispatcher = DummyDispatcher.Instance;

            Scan(true);
        }

        public FileRepository(IDisposeStack disposeStack, IDispatcher dispatcherForNotifications) : base(disposeStack)
        {
            DispatcherForNotifications = dispatcherForNotifications;
            Dispatcher = new Dispatcher(DisposeStack, "FileRepositoryDispatcher", "File Repository");
            ScanDispatcher = new Dispatcher(DisposeStack, "FileRepositoryScanDispatcher", "File Repository (Scan Devices)");

            // The first scan is forced so it runs regardless of ScanScheduled, and both WMI
            // watchers are created afterwards in the same ScanDispatcher job.
            ScanDispatcher.Post(() =>
            {
                Scan(true);
                InstallRemovableDriveWatcher();
                InstallCDInsertedWatcher();
            }, DispatcherPriority.Normal);
            // Timer callbacks also run on ScanDispatcher; Scan(false) does real work only when
            // flagged or when a removable device reports no media.
            Timer = new SleepTimer(DisposeStack, ScanDispatcher, "ScanDevices", "Scan Devices", DispatcherPriority.Normal);
            Timer.Start(() => Scan(false), ScanInterval);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// The repository passes itself, and as IObserver&lt;DeviceModel&gt; its OnNext queues
        /// AddOrUpdateDevices on Dispatcher for each device it receives.
        /// </summary>
        protected virtual ICollection<DeviceModel> GetDevices()
        {
            return DeviceUtils.GetDevices(this);
        }

        /// <summary>
        /// Lists only the files directly under path and maps them to models; any exception, such as
        /// a missing folder or denied access, becomes a failed Result carrying only its message.
        /// </summary>
        protected virtual Result<FileDetailsModel[]> GetFiles(string path)
        {
            try
            {
                return Result.OK(Directory.GetFiles(path).ToFileDetailsModels().ToArray());
            }
            catch (Exception exception)
            {
                return (Result<FileDetailsModel[]>)Result.Failed(exception.Message);
            }
        }

        /// <summary>
        /// Same pattern as GetFiles for subdirectories: top level only, with exceptions turned into
        /// a failed Result holding the message.
        /// </summary>
        protected virtual Result<DirectoryDetailsModel[]> GetDirectories(string path)
        {
            try
            {
                return Result.OK(Directory.GetDirectories(path).ToDirectoryDetailsModels().ToArray());
            }
            catch (Exception exception)
            {
                return (Result<DirectoryDetailsModel[]>)Result.Failed(exception.Message);
            }
        }

        #endregion

        #region Private Methods

        private void InstallRemovableDriveWatcher()
        {
            // Push returns the watcher it registers on DisposeStack, so the same instance is
            // started and stopped below.
            var watcher = DisposeStack.Push(new ManagementEventWatcher(
                new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3")
                ));
            // Pairs setup with teardown: the first delegate attaches OnDeviceChange and starts
            // listening, the second stops before detaching. Start is not wrapped in
            // IgnoreException here, unlike in InstallCDInsertedWatcher.
            DisposeStack.Push(new DisposableAction(() =>
            {
                watcher.EventArrived += OnDeviceChange;
                watcher.Start();
            }, () =>
            {
                watcher.Stop();
                watcher.EventArrived -= OnDeviceChange;
            }));
        }

        private void InstallCDInsertedWatcher()
        {
            // Connects to the root\CIMV2 namespace with privileges enabled for the event
            // subscription.
            var scope = new ManagementScope(@"root\CIMV2", new ConnectionOptions { EnablePrivileges = true });
            // __InstanceModificationEvent is an intrinsic WMI event, so WithinInterval makes WMI
            // poll at one-second intervals; the condition keeps only Win32_LogicalDisk instances
            // whose DriveType is 5.
            var query = new WqlEventQuery
            {
                EventClassName = "__InstanceModificationEvent",
                WithinInterval = new TimeSpan(0, 0, 1),
                Condition = @"TargetInstance ISA 'Win32_LogicalDisk' and TargetInstance.DriveType = 5"
            };
            var watcher = DisposeStack.Push(new ManagementEventWatcher(scope, query));
            DisposeStack.Push(new DisposableAction(() =>
            {
                watcher.EventArrived += OnCDInsertedOrRemoved;
                // A failure to start or stop is swallowed, so the repository keeps running without
                // this watcher rather than failing the setup job.
                watcher.IgnoreException(x => x.Start());
            }, () =>
            {
                watcher.IgnoreException(x => x.Stop());
                watcher.EventArrived -= OnCDInsertedOrRemoved;
            }));
        }

       /// <summary>
       /// Runs on ScanDispatcher, and once from the designer constructor. An unforced call scans
       /// only when a WMI event set ScanScheduled or a removable-media device reports no media, so
       /// a removable drive with nothing inserted is polled every tick until media appears.
       /// </summary>
       private void Scan(bool forceScan = false)
        {
            if (!ScanScheduled && !forceScan)
            {
                // Devices is read on Dispatcher, the one queue that changes it.
                if (!Dispatcher.Invoke(() => Devices.Any(x => (x.Type == DeviceType.RemovableMedia) && !x.MediaPresent)))
                {
                    return;
                }
            }
            // Cleared before enumerating, so a flag set after this point triggers another scan on
            // a later tick.
            ScanScheduled = false;

            // Enumeration runs here on ScanDispatcher; only the comparison with Devices is queued
            // onto Dispatcher.
            var candidates = GetDevices();
            Dispatcher.Post(() => RemoveObsoleteDevices(candidates), DispatcherPriority.Normal);
        }

        private void AddOrUpdateDevices(IEnumerable<DeviceModel> candidates)
        {
            // Lookups search a snapshot taken before the loop, so devices added in this call are
            // not matched against later candidates; OnNext passes one device at a time.
            var currentDevices = Devices.ToList();
            foreach (var candidate in candidates)
            {
                // Matches by IsSameAs for identity, then compares with Equals for content; a
                // device that matches and is equal raises nothing. FirstOrEmpty returns an empty
                // marker instead of null.
                var current = currentDevices.FirstOrEmpty(x => x.IsSameAs(candidate));
                if (current.IsEmpty)
                {
                    Devices.Add(candidate);
                    DispatcherForNotifications.Raise(DeviceAdded, candidate, DispatcherPriority.AboveLow);
                }
                else if (!current.Equals(candidate))
                {
                    // Devices keeps the existing object and updates it through UpdateWith, but the
                    // notification carries the candidate object.
                    current.UpdateWith(candidate);
                    DispatcherForNotifications.Raise(DeviceUpdated, candidate, DispatcherPriority.AboveLow);
                }
            }
        }

        /// <summary>
        /// Removes each stored device with no IsSameAs match among candidates. For example, stored
        /// [C, D, E] and candidates [C, E] leave only D in removedDevices, so D is dropped and
        /// DeviceRemoved is raised for it. Empty candidates remove all devices. Candidates not yet
        /// stored are ignored here; adding happens through OnNext.
        /// </summary>
        private void RemoveObsoleteDevices(IEnumerable<DeviceModel> candidates)
        {
            var removedDevices = Devices.ToList();
            foreach (var candidate in candidates)
            {
                var current = removedDevices.FirstOrEmpty(x => x.IsSameAs(candidate));
                if (!current.IsEmpty)
                {
                    removedDevices.Remove(current);
                }
            }

            foreach (var removedDevice in removedDevices)
            {
                Devices.Remove(removedDevice);
                DispatcherForNotifications.Raise(DeviceRemoved, removedDevice, DispatcherPriority.AboveLow);
            }
        }

        private static Result<FileDetailsModel> CopyFile(string sourceFileName, string targetFileName)
        {
            try
            {
                // Overwrites an existing target; the returned model describes the copy at
                // targetFileName.
                File.Copy(sourceFileName, targetFileName, true);
                return Result.OK(IOUtils.ToFileDetailsModel(targetFileName));
            }
            catch (Exception exception)
            {
                Log.WriteWarning($"Can not copy {sourceFileName} to {targetFileName}.{Environment.NewLine}{exception}");
                return (Result<FileDetailsModel>)Result.Failed(exception.Message);
            }
        }

        private static Result DeleteFile(string fileName)
        {
            try
            {
                // A file that is already absent counts as successfully deleted.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                return Result.OK();
            }
            catch (Exception exception)
            {
                Log.WriteWarning($"Can not delete file {fileName}.{Environment.NewLine}{exception}");
                return Result.Failed(exception.Message);
            }
        }

        private static Result CreateDirectory(string path)
        {
            try
            {
                // Directory.CreateDirectory also succeeds when the directory exists and creates
                // any missing parents.
                Directory.CreateDirectory(path);
                return Result.OK();
            }
            catch (Exception exception)
            {
                Log.WriteWarning($"Can not create directory {path}.{Environment.NewLine}{exception}");
                return Result.Failed(exception.Message);
            }
        }

        private static Result DeleteDirectory(string path)
        {
            try
            {
                IOUtils.DeleteDirectoryRecursive(path, true);
                return Result.OK();
            }
            catch (Exception exception)
            {
                Log.WriteWarning($"Can not delete directory {path}.{Environment.NewLine}{exception}");
                return Result.Failed(exception.Message);
            }
        }

        private static string GetSpecialFolder(Environment.SpecialFolder specialFolder)
        {
            try
            {
                // Any failure yields an empty string instead of an exception, so callers must
                // treat empty as no folder.
                return Environment.GetFolderPath(specialFolder);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static bool FileExists(string path)
        {
            try
            {
                // Errors map to false, so false means either absent or not checkable.
                return File.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool DirectoryExists(string path)
        {
            try
            {
                // As in FileExists, false covers both a missing directory and a failed check.
                return Directory.Exists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Event Callbacks

        private void OnDeviceChange(object sender, EventArrivedEventArgs eventArrivedEventArgs)
        {
            // Only flags the next scan on Dispatcher instead of scanning on the WMI event thread;
            // several events before one tick lead to a single scan.
            Dispatcher.Post(() => ScanScheduled = true, DispatcherPriority.Normal);
        }

        private void OnCDInsertedOrRemoved(object sender, EventArrivedEventArgs eventArrivedEventArgs)
        {
            Dispatcher.Post(() => ScanScheduled = true, DispatcherPriority.Normal);
        }

        void IObserver<DeviceModel>.OnNext(DeviceModel deviceModel)
        {
            // Wraps the single device in an array so it goes through the same add-or-update path,
            // inside a Dispatcher job.
            Dispatcher.Post(() => AddOrUpdateDevices(new[] { deviceModel }), DispatcherPriority.Normal);
        }

        void IObserver<DeviceModel>.OnError(Exception error) { }

        void IObserver<DeviceModel>.OnCompleted() { }

        #endregion

        #region Implementation of IFileRepositoryNotifications

        INotification<DeviceModel> IFileRepositoryNotifications.DeviceAdded => DeviceAdded;

        INotification<DeviceModel> IFileRepositoryNotifications.DeviceUpdated => DeviceUpdated;

        INotification<DeviceModel> IFileRepositoryNotifications.DeviceRemoved => DeviceRemoved;

        #endregion

        #region Implementation of IFileRepository

        /// <summary>
        /// The repository serves as its own notification source.
        /// </summary>
        IFileRepositoryNotifications IFileRepository.Notifications => this;

        /// <summary>
        /// Callers get the same queue that guards Devices and runs the file operations.
        /// </summary>
        IDispatcher IFileRepository.Dispatcher => Dispatcher;

        bool IFileRepository.IsReadOnly => false;

        bool IFileRepository.IsArchive => false;

        Task<DeviceModel[]> IFileRepository.GetDevicesAsync()
        {
            // The array is a snapshot of the list, but its DeviceModel objects are the stored
            // ones, which AddOrUpdateDevices may later update in place.
            return Dispatcher.PostAsync(() => Devices.ToArray(), DispatcherPriority.Normal);
        }

        Task<Result<FileDetailsModel[]>> IFileRepository.GetFilesAsync(string path)
        {
            return Dispatcher.PostAsync(() => GetFiles(path), DispatcherPriority.Normal);
        }

        Task<Result<DirectoryDetailsModel[]>> IFileRepository.GetDirectoriesAsync(string path)
        {
            return Dispatcher.PostAsync(() => GetDirectories(path), DispatcherPriority.Normal);
        }

        Task<Result<(FileDetailsModel[] files, DirectoryDetailsModel[] directories)>> IFileRepository.GetFilesAndDirectoriesAsync(string path)
        {
            // Files are listed first; if that fails, the directories are never read and the files'
            // error message is returned. Both parts come from one Dispatcher job, or neither is
            // returned.
            return Dispatcher.PostAsync(() => 
            {
                var filesResult = GetFiles(path);
                if (!filesResult.Succeeded) { return (Result<(FileDetailsModel[], DirectoryDetailsModel[])>)Result.Failed(filesResult.Message); }
                var directoriesResult = GetDirectories(path);
                if (!directoriesResult.Succeeded) { return (Result<(FileDetailsModel[], DirectoryDetailsModel[])>)Result.Failed(directoriesResult.Message); }
                return Result.OK((filesResult.Value, directoriesResult.Value));
            }, DispatcherPriority.Normal);
        }

        Task<Result<FileDetailsModel>> IFileRepository.CopyFileAsync(string sourceFileName, string targetFileName)
        {
            return Dispatcher.PostAsync(() => CopyFile(sourceFileName, targetFileName), DispatcherPriority.Normal);
        }

        Task<Result> IFileRepository.DeleteFileAsync(string fileName)
        {
            return Dispatcher.PostAsync(() => DeleteFile(fileName), DispatcherPriority.Normal);
        }

        Task<Result> IFileRepository.CreateDirectoryAsync(string path)
        {
            return Dispatcher.PostAsync(() => CreateDirectory(path), DispatcherPriority.Normal);
        }

        Task<Result> IFileRepository.DeleteDirectoryAsync(string path)
        {
            return Dispatcher.PostAsync(() => DeleteDirectory(path), DispatcherPriority.Normal);
        }

        Task<string> IFileRepository.GetFullPathAsync(string path)
        {
            // Exceptions from Path.GetFullPath and Path.GetPathRoot are not caught here, unlike in
            // the other helpers.
            return Dispatcher.PostAsync(() => Path.GetFullPath(path), DispatcherPriority.Normal);
        }

        Task<string> IFileRepository.GetPathRootAsync(string path)
        {
            return Dispatcher.PostAsync(() => Path.GetPathRoot(path), DispatcherPriority.Normal);
        }

        Task<string> IFileRepository.GetSpecialFolderAsync(Environment.SpecialFolder specialFolder)
        {
            return Dispatcher.PostAsync(() => GetSpecialFolder(specialFolder), DispatcherPriority.Normal);
        }

        Task<bool> IFileRepository.FileExistsAsync(string path)
        {
            return Dispatcher.PostAsync(() => FileExists(path), DispatcherPriority.Normal);
        }

        Task<bool> IFileRepository.DirectoryExistsAsync(string path)
        {
            return Dispatcher.PostAsync(() => DirectoryExists(path), DispatcherPriority.Normal);
        }

        Task<string> IFileRepository.WatchDirectoryAsync(string subscriptionID, string path)
        {
            return Task.FromResult(string.Empty);
        }

        Task IFileRepository.UnwatchDirectoryAsync(string watcherID)
        {
            return Task.CompletedTask;
        }

        #endregion
    }
}
