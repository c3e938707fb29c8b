/*
 * Drives a folder and file picker dialog. It lists the file repository's devices plus Favorites
 * and Recent Files entries, builds a tree of BrowseItemViewModel under the chosen root, and tracks
 * the single or multiple selection behind the OK, refresh, folder and sort commands. Choosing a
 * device sets Root, and Root's setter rebuilds the tree over the repository that matches the
 * selected kind of entry. Tree items report their loads back through IBrowsingFeedback. Counters
 * turn those reports into LoadingItems and LoadingPreviews, and a deferred action completes
 * LoadedTask. Selecting, refreshing and sorting wait on LoadedTask and ShowContentTask, while
 * device notifications are posted to the UI dispatcher before they touch any state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Dialogs;
using Core.Shared.Interfaces.Interactors;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.Models;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Interfaces.UserMessageService;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dialogs;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Global;
using Core.Shared.Utilities.Interfaces.Browse;
using Core.Shared.Utilities.MediaService;
using Core.Shared.Utilities.Models;
using Core.Shared.Utilities.MVVM;
using Core.Shared.Utilities.Process;
using Core.Shared.Utilities.UserMessages;
using Core.Shared.Utilities.Dispatchers;

namespace Core.Shared.Utilities.Browse
{
    public sealed class BrowseViewModel : DialogContext<BrowseViewModel>, IBrowsingFeedback
    {
        /// <summary>
        /// Number of item loads still running. It is changed only by UpdateLoadingState, which
        /// first checks that it runs on the UI dispatcher thread.
        /// </summary>
        private int _itemLoaders;
        /// <summary>
        /// Number of preview loads still running. It follows the same rules as _itemLoaders.
        /// </summary>
        private int _previewLoaders;

        private IFileRepository FileRepository { get; }
        private IFileRepository RecentFilesRepository { get; }

        /// <summary>
        /// Replaced by InitializeFavoritesFileRepository whenever favorites are found for a root.
        /// ApplyRoot uses it while the Favorites entry is selected.
        /// </summary>
        private IFileRepository FavoritesFileRepository { get; set; }
        private IFavoritesFromFileRepository FavoritesFromFileRepository { get; }

        private IDeferredAction LoadingCompleted { get; }

        private BrowseItemViewModelDependencies BrowseItemDependencies { get; } = new BrowseItemViewModelDependencies();
        private ICollectionView DefaultView { get; }

        /// <summary>
        /// Completed with true by the deferred LoadingCompleted action once item loading drains,
        /// and with false on dispose. RefreshAsync swaps in a new source, so later awaiters wait
        /// for the next load.
        /// </summary>
        private Task LoadedTask => LoadedTaskCompletionSource.Task;
        private TaskCompletionSource<bool> LoadedTaskCompletionSource { get; set; } = new TaskCompletionSource<bool>();

        /// <summary>
        /// Completed when ShowContent becomes true and replaced when it becomes false.
        /// SelectDirectoryAsync therefore waits until the tree for the current root is shown.
        /// </summary>
        private Task ShowContentTask => ShowContentTaskCompletionSource.Task;
        private TaskCompletionSource<bool> ShowContentTaskCompletionSource { get; set; } = new TaskCompletionSource<bool>();

        /// <summary>
        /// A one-shot copy of Configuration.AutoSelectFavorites taken in ApplyRoot.
        /// EnableFavoritesWhenPresentAsync reads it and then clears it, so it applies to a single
        /// root change.
        /// </summary>
        private bool AutoSelectFavorites { get; set; }

        public BrowseConfiguration Configuration { get; } = new BrowseConfiguration();
        public ObservableCollection<DeviceViewModel> Devices { get; } = new ObservableCollection<DeviceViewModel>();
        /// <summary>
        /// Set when a device entry is clicked, before the selection moves. It lets the favorites
        /// check avoid jumping back to Favorites when the user has just left it.
        /// </summary>
        private DeviceViewModel PreviousSelectedDevice { get; set; } = Empty<DeviceViewModel>.Instance;
        public DeviceViewModel Favorites { get; } = Empty<DeviceViewModel>.Instance;
        public DeviceViewModel RecentFiles { get; } = Empty<DeviceViewModel>.Instance;
        public ObservableCollectionEx<OptionViewModel> Options { get; } = new ObservableCollectionEx<OptionViewModel>();
        public ObservableCollectionEx<CustomButtonModel> CustomButtons { get; } = new ObservableCollectionEx<CustomButtonModel>();

        public string Title
        {
            get => GetProperty<string>();
            set => SetProperty(value);
        }

        public bool Loading => LoadingItems || LoadingPreviews;
        /// <summary>
        /// Item loading takes priority over preview scanning in the text. When neither is running,
        /// the text is empty.
        /// </summary>
        public string LoadingDescription
        {
            get
            {
                if (LoadingItems)
                {
                    return Strings.string_LoadingItems;
                }

                if (LoadingPreviews)
                {
                    return Strings.string_ScanningLogFiles;
                }

                return string.Empty;
            }
        }

        public bool LoadingItems
        {
            get => GetProperty(false);
            // Each change also refreshes Loading, LoadingDescription and the per-device progress
            // markers.
            private set => SetProperty(value, _ => InvalidateLoadingProperties());
        }

        public bool LoadingPreviews
        {
            get => GetProperty(false);
            private set => SetProperty(value, _ => InvalidateLoadingProperties());
        }

        public DeviceViewModel SelectedDevice => Devices.FirstOrEmpty(x => x.Selected);

        public bool ShowContent
        {
            get => GetProperty(false);
            // Turning this on moves focus and releases anyone awaiting ShowContentTask. Turning it
            // off starts a fresh pending task, so the next waiter blocks until content is shown
            // again.
            private set => SetProperty(value, args =>
            {
                if (args.newValue)
                {
                    Focus = true;
                    ShowContentTaskCompletionSource.SetResult(true);
                }
                else
                {
                    ShowContentTaskCompletionSource = new TaskCompletionSource<bool>();
                }
            });
        }

        public bool ShowFavorites
        {
            get => GetProperty(false);
            private set => SetProperty(value);
        }

        public bool ShowRecentFiles
        {
            get => GetProperty(false);
            private set => SetProperty(value);
        }

        public bool SingleItemSelection => !Configuration.AllowMultiFolderSelection && !Configuration.AllowMultiFileSelection;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as (single selection with a
        /// non-empty SelectedItem) or at least one checked item. The OK command is enabled by this.
        /// </summary>
        public bool HasValidSelection => SingleItemSelection && !SelectedItem.IsEmpty || BrowseItemDependencies.SelectedItems.Count > 0;
        public string Root
        {
            get => GetProperty<string>();
            // ApplyRoot rebuilds the tree and returns its argument unchanged, so the stored value
            // is the requested root.
            set => SetProperty(ApplyRoot(value));
        }

        public BrowseItemViewModel RootDirectory
        {
            get => GetProperty<BrowseItemViewModel>();
            private set => SetProperty(value);
        }

        /// <summary>
        /// In single selection this is the selected item's path. Otherwise it is a formatted count,
        /// for example the count 3 is placed into the localized items-selected text.
        /// </summary>
        public string Selected => SingleItemSelection
            ? SelectedItem.Path
            : Strings.string_ItemsSelected.FormatInvariant(BrowseItemDependencies.SelectedItems.Count);

        public BrowseItemViewModel SelectedItem
        {
            get => GetProperty(Empty<BrowseItemViewModel>.Instance);
            // A null value is stored as the Empty instance, so SelectedItem is never null
            // afterwards. The tree highlight moves from the old item to the new one, and the
            // selection text and command states are refreshed.
            set => SetProperty(value ?? Empty<BrowseItemViewModel>.Instance, args =>
            {
                if (args.oldValue != null && !args.oldValue.IsEmpty)
                {
                    args.oldValue.HierarchicalItf.IsItemSelected = false;
                }

                if (!args.newValue.IsEmpty)
                {
                    args.newValue.HierarchicalItf.IsItemSelected = true;
                }

                ShowSelection = true;
                RaisePropertyChangedEvent(nameof(Selected));
                InvalidateCommands();
            });
        }

        public bool ShowSelection
        {
            get => GetProperty(false);
            // Switching ShowSelection off expands the selected item when the configuration asks
            // for the selected directory to be expanded.
            set => SetProperty(value, args =>
            {
                if (!args.newValue && !SelectedItem.IsEmpty && Configuration.ExpandSelectedDirectory)
                {
                    SelectedItem.IsExpanded = true;
                }
            });
        }

        public bool? ExpandSelected
        {
            get => GetProperty<bool?>();
            set => SetProperty(value);
        }

        public bool ShowFirstItem
        {
            get => GetProperty(false);
            set => SetProperty(value);
        }

        public bool Focus
        {
            get => GetProperty(false);
            set => SetProperty(value);
        }

        public BrowseSortingViewModel Sorting { get; }
        public ICommandEx ToggleSelectionCommand { get; }
        public ICommandEx RefreshCommand { get; }
        public ICommandEx AddFolderCommand { get; }
        public ICommandEx DeleteFolderCommand { get; }
        public ICommandEx ShowDesktopFolderCommand { get; }
        public ICommandEx OKCommand { get; }
        public ICommandEx CancelCommand { get; }

        public IBrowsingFeedback BrowsingFeedback => this;

        /// <summary>
        /// Parameterless constructor for design-time data. Outside the designer it returns at once,
        /// leaving only the property initializers. In the designer it fills sample options, one
        /// device, a root item and placeholder commands.
        /// </summary>
        public BrowseViewModel()
            : base(DummyDisposeStack.Instance, DummyDispatcher.Instance, null)
        {
            if (HostingEnvironment.RunningInDesigner() == false)
            {
                return;
            }

            Configuration.OnlyShowSelectedDevice = false;
            Configuration.ShowToolbar = true;
            Configuration.ShowFiles = true;
            Configuration.AllowDeviceSelection = true;
            Configuration.AllowFolderSelection = true;

            LoadingCompleted = CreateDeferredLoadingCompleted();
            Sorting = new BrowseSortingViewModel(DisposeStack, UIDispatcher) { SortingKey = "Name", Descending = false };
            Options.Add(new OptionViewModel(DisposeStack, UIDispatcher, new OptionModel { Description = "Option 1", Enabled = true }));
            Options.Add(new OptionViewModel(DisposeStack, UIDispatcher, new OptionModel { Description = "Option 2" }));

            ToggleSelectionCommand = new DummyCommand();
            RefreshCommand = new DummyCommand();
            AddFolderCommand = new DummyCommand();
            DeleteFolderCommand = new DummyCommand();
            OKCommand = new DummyCommand();
            CancelCommand = new DummyCommand();

            FileRepository = new FileRepository();

            var device = new DeviceViewModel() { Selected = true, Visible = true };
            Devices.Add(device);

            BrowseItemDependencies.FileRepository = FileRepository;
            BrowseItemDependencies.PreviewProvider = new DummyPreviewProvider();
            BrowseItemDependencies.BrowsingFeedback = this;
            BrowseItemDependencies.Configuration = Configuration;
            BrowseItemDependencies.Sorting = Sorting;

            RootDirectory = new BrowseItemViewModel(BrowseItemDependencies);

            // Sets the stored Root through SetProperty directly, so the Root setter and its
            // ApplyRoot rebuild are not triggered.
            SetProperty(RootDirectory.Path, nameof(Root));

            CustomButtons.Add(new CustomButtonModel { Text = "Custom Button" });
            ShowContent = true;
        }

        public BrowseViewModel(
            IDisposeStack disposeStack,
            IDispatcher uiDispatcher,
            IDialogs dialogs,
            IFileRepository fileRepository,
            IPreviewProvider previewProvider,
            BrowseConfiguration configuration,
            IFileRepository recentFilesRepository = null,
            IFavoritesFromFileRepository favoritesFromFileRepository = null,
            IEnumerable<OptionModel> options = null,
            IEnumerable<CustomButtonModel> customButtons = null)
            : base(disposeStack, uiDispatcher, dialogs)
        {
            FileRepository = fileRepository;
            RecentFilesRepository = recentFilesRepository;
            FavoritesFromFileRepository = favoritesFromFileRepository;

            // Configuration must be assigned before ApplyConfiguration and before
            // BrowseItemDependencies capture it, because both read it.
            Configuration = configuration;

            Title = Strings.string_Title_Browse;

            FillOptions(options);
            FillCustomButtons(customButtons);

            LoadingCompleted = CreateDeferredLoadingCompleted();
            DefaultView = CollectionViewSource.GetDefaultView(Devices);

            Favorites = new DeviceViewModel(DisposeStack, UIDispatcher, new DeviceModel { }, DeviceHeaderDetails.Label, false, SelectMediaDevice);
            RecentFiles = new DeviceViewModel(DisposeStack, UIDispatcher, new DeviceModel { }, DeviceHeaderDetails.Label, false, SelectMediaDevice);

            // Sorting is created before ApplyConfiguration, which copies the saved sort key and
            // direction into it.
            Sorting = new BrowseSortingViewModel(DisposeStack, UIDispatcher);

            ApplyConfiguration();

            BrowseItemDependencies.PreviewProvider = previewProvider;
            BrowseItemDependencies.BrowsingFeedback = this;
            BrowseItemDependencies.Configuration = Configuration;
            BrowseItemDependencies.Sorting = Sorting;

            ToggleSelectionCommand = CreateCommand(ToggleSelection);
            RefreshCommand = CreateCommand(RefreshAsync);
            AddFolderCommand = CreateCommand(AddFolderAsync);
            DeleteFolderCommand = CreateCommand(DeleteFolderAsync, IsDeleteFolderPossible);
            ShowDesktopFolderCommand = CreateCommand(ShowDesktopFolderAsync);
            OKCommand = CreateCommand(() => RequestOK(), () => HasValidSelection);
            CancelCommand = CreateCommand(() => RequestCancel());

            // Repository notifications may arrive on any thread, so each handler is posted to the
            // UI dispatcher. Each handler checks IsDisposed, because a post can run after
            // disposal.
            FileRepository.Notifications.DeviceAdded.Associate(DisposeStack, deviceModel =>
                UIDispatcher.Post(() => HandleDeviceAdded(deviceModel)));
            FileRepository.Notifications.DeviceUpdated.Associate(DisposeStack, deviceModel =>
                UIDispatcher.Post(() => HandleDeviceUpdated(deviceModel)));
            FileRepository.Notifications.DeviceRemoved.Associate(DisposeStack, deviceModel =>
                UIDispatcher.Post(() => HandleDeviceRemoved(deviceModel)));
            Global.GlobalShortcut.TextInput.ProcessTextInput.Associate(DisposeStack, OnProcessTextInput);
            // Any change to a sorting property re-sorts the tree, but SortAsync first waits until
            // the current load has finished.
            Sorting.AssociateAllPropertiesChanged(DisposeStack, _ => SortAsync());

            // The device list arrives asynchronously and is applied on the UI dispatcher. Recent
            // files are checked next, when configured, and the device matching Root is marked
            // selected last.
            FileRepository.GetDevicesAsync().ContinueWith(x => UIDispatcher.PostAsync(async () =>
            {
                FillDevices(x.Result);

                if (configuration.ShowRecentFiles)
                {
                    await EnableRecentFilesWhenPresentAsync();
                }

                SelectDevice(Root);
            }));
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            if (disposing == true)
            {
                // Completes any pending LoadedTask with false, so awaiters such as
                // SelectDirectoryAsync resume instead of waiting forever.
                LoadedTaskCompletionSource.TrySetResult(false);
                SelectedItem = Empty<BrowseItemViewModel>.Instance;
                // Writes the current sort key and direction back into Configuration, so a caller
                // reusing the configuration sees them.
                SaveConfiguration();
            }

            base.Dispose(disposing);
        }

        protected override void ShowOnOwnUIThread(IDialogs dialogs)
        {
            throw new NotSupportedException();
        }

        public void ApplyConfiguration()
        {
            Sorting.SortingKey = Configuration.SortingKey;
            Sorting.Descending = Configuration.Descending;
        }

        public void SaveConfiguration()
        {
            Configuration.SortingKey = Sorting.SortingKey;
            Configuration.Descending = Sorting.Descending;
        }

        /// <summary>
        /// Waits for loading and content first, so the tree it walks belongs to the current root.
        /// The Contains check is a substring test: with Root "C:\", the path "C:\Users\x" passes.
        /// </summary>
        public async Task SelectDirectoryAsync(string path)
        {
            await LoadedTask;
            await ShowContentTask;

            if (path.Contains(Root))
            {
                await RootDirectory.SelectDirectoryAsync(path, SetSelectedDirectory);
            }
        }

        public FileDetailsModel[] GetMultiSelection()
        {
            return BrowseItemDependencies.SelectedItems.Select(x => x.Model).ToArray();
        }

        /// <summary>
        /// Jumps to the desktop folder. It picks the first device whose root path prefixes the
        /// desktop path, and does nothing if there is none.
        /// </summary>
        private async Task ShowDesktopFolderAsync()
        {
            var desktopFolder = await FileRepository.GetSpecialFolderAsync(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktopFolder))
            {
                return;
            }

            var desktopDevice = Devices.FirstOrEmpty(x => desktopFolder.StartsWith(x.RootPath));
            if (desktopDevice.IsEmpty)
            {
                return;
            }

            ShowContent = false;

            // Turns off favorites auto-selection while the root changes. ApplyRoot copies the flag
            // synchronously, so the favorites check cannot move away from the desktop device. The
            // original value is restored afterwards.
            var autoSelectFavorites = Configuration.AutoSelectFavorites;
            Configuration.AutoSelectFavorites = false;
            SelectMediaDevice(desktopDevice);
            await SelectDirectoryAsync(desktopFolder);
            Configuration.AutoSelectFavorites = autoSelectFavorites;
        }

        private void ToggleSelection()
        {
            // Toggling a check mark only makes sense when multi selection is allowed.
            if (Configuration.AllowMultiFolderSelection == false && Configuration.AllowMultiFileSelection == false)
            {
                return;
            }

            if (SelectedItem.IsEmpty == false)
            {
                SelectedItem.IsSelected = !SelectedItem.IsSelected;
            }
        }

        /// <summary>
        /// Waits for any load in progress, then starts a new pending LoadedTask. The following
        /// SelectDirectoryAsync call therefore waits for the refreshed tree before it reselects the
        /// remembered path.
        /// </summary>
        private async Task RefreshAsync()
        {
            await LoadedTask;
            LoadedTaskCompletionSource = new TaskCompletionSource<bool>();

            var selectedDirectory = SelectedItem?.Path;
            await RootDirectory.RefreshAsync();
            if (string.IsNullOrEmpty(selectedDirectory) == false)
            {
                await SelectDirectoryAsync(selectedDirectory);
            }
        }

        private async Task SortAsync()
        {
            await LoadedTask;
            RootDirectory.SortAsync();
        }

        /// <summary>
        /// The selection callback is posted to the UI dispatcher because the tree walk may call it
        /// from elsewhere. ExpandSelected is set before SelectedItem so the view can expand the
        /// newly selected item.
        /// </summary>
        private void SetSelectedDirectory(BrowseItemViewModel browseItemViewModel)
        {
            UIDispatcher.Post(() =>
            {
                ExpandSelected = true;
                SelectedItem = browseItemViewModel;
            });
        }

        private void InvalidateLoadingProperties()
        {
            foreach (var deviceViewModel in Devices)
            {
                // Progress is shown only on the selected device, and only while items or previews
                // are loading.
                deviceViewModel.ShowProgress = deviceViewModel.Selected && Loading;
            }

            RaisePropertyChangedEvent(nameof(Loading));
            RaisePropertyChangedEvent(nameof(LoadingDescription));
        }

        /// <summary>
        /// Called from the Root setter. It hides content, marks matching devices and disposes the
        /// old tree. It then picks the repository for the selected entry: Recent Files, then
        /// Favorites, otherwise the main file repository.
        /// </summary>
        private string ApplyRoot(string root)
        {
            ShowContent = false;
            SelectDevice(root);

            DisposeStack.DisposeItem(RootDirectory);

            BrowseItemDependencies.FileRepository =
                RecentFiles.Selected ? RecentFilesRepository :
                Favorites.Selected ? FavoritesFileRepository :
                FileRepository;

            RootDirectory = new BrowseItemViewModel(DisposeStack, UIDispatcher, BrowseItemDependencies,
                new DirectoryDetailsModel { Name = root });
            // The new root item starts out selected, and ShowFirstItem asks the view to bring the
            // first item into sight.
            SelectedItem = RootDirectory;
            ShowFirstItem = true;

            // Favorites are looked up only for a regular device root. That lookup shows the
            // content when it finishes. Every other case shows the content right away.
            if (Configuration.ShowFavorites && !RecentFiles.Selected && !Favorites.Selected)
            {
                AutoSelectFavorites = Configuration.AutoSelectFavorites;
                UIDispatcher.PostAsync(() => EnableFavoritesWhenPresentAsync(root));
            }
            else
            {
                ShowContent = true;
            }

            return root;
        }

        /// <summary>
        /// Runs 200 ms after loading settles and rechecks the counters at that time. LoadedTask is
        /// completed only if items were loading, no item loader remains, and the task is still
        /// pending. The flags are then set to match the counters.
        /// </summary>
        private DeferredAction CreateDeferredLoadingCompleted()
        {
            return DeferredDispatcherAction.Create(DisposeStack, UIDispatcher, () =>
            {
                if (LoadingItems && _itemLoaders == 0 && LoadedTask.IsCompleted == false)
                {
                    LoadedTaskCompletionSource.SetResult(true);
                }

                LoadingItems = _itemLoaders > 0;
                LoadingPreviews = _previewLoaders > 0;
            }, defaultDeferDelay: TimeSpan.FromMilliseconds(200));
        }

        /// <summary>
        /// Reference-counts the loads. Going from 0 to 1 sets the flag right away. Going back to 0
        /// only defers the completion. Example: two loads start (0→1 sets true, 1→2 does nothing)
        /// and both end (2→1 does nothing, 1→0 defers), and the deferred action later clears the
        /// flag.
        /// </summary>
        private void UpdateLoadingState(bool loading, ref int loaders, Action<bool> setNewState)
        {
            UIDispatcher.ThrowWhenIAmNotOnYourThread();

            if (loading == true)
            {
                loaders++;
            }
            else
            {
                loaders--;
            }

            if (loaders == 0)
            {
                LoadingCompleted.Defer();
            }
            else if (loaders == 1)
            {
                setNewState(true);
            }
        }

        private async Task AddFolderAsync()
        {
            // The suggested name combines the current selection text, or Root when that text is
            // null, with the localized new-folder name.
            var result = await global::Core.Shared.Utilities.Global.GlobalShortcut.LocalUserMessages.RequestInputAsync((Id, Participants.Me, "string_AddFolder", "string_Label_Name", Path.Combine(Selected ?? Root, Strings.string_NewFolder), null));
            if (result.Confirmed && string.IsNullOrEmpty(result.InputValue) == false)
            {
                string directory = result.InputValue;
                // Folders may only be created beneath the current root. Any other input gets a
                // warning and nothing is created.
                if (directory.StartsWith(Root) == false)
                {
                    global::Core.Shared.Utilities.Global.GlobalShortcut.LocalUserMessages.PostWarningWithConfirmation((Participants.Me, Strings.string_CanNotCreateFolder, Strings.string_InvalidFolder));
                    return;
                }

                var createResult = await FileRepository.CreateDirectoryAsync(directory);
                if (createResult.Succeeded)
                {
                    var directoryInfo = new DirectoryInfo(directory);
                    // Refreshes only the branch holding the new folder's parent, then selects the
                    // new folder once the refresh has loaded.
                    await RefreshAsync(RootDirectory, directoryInfo.Parent.FullName);
                    await SelectDirectoryAsync(directory);
                }
                else
                {
                    global::Core.Shared.Utilities.Global.GlobalShortcut.LocalUserMessages.PostWarningWithConfirmation((Participants.Me, Strings.string_CanNotCreateFolder, createResult.Message));
                }
            }
        }

        /// <summary>
        /// Walks down from browseItem toward path. It refreshes the item whose path equals path,
        /// ignoring case, and otherwise recurses into every child whose path occurs within path.
        /// Example: with path "C:\a\b", the root "C:\" leads to child "C:\a", which leads to
        /// "C:\a\b", which is refreshed.
        /// </summary>
        private static async Task RefreshAsync(BrowseItemViewModel browseItem, string path)
        {
            if (browseItem.Path.CompareIgnoreCase(path))
            {
                await browseItem.RefreshAsync();
            }
            else
            {
                foreach (var child in browseItem.Children)
                {
                    if (path.ContainsIgnoreCase(child.Path))
                    {
                        await RefreshAsync(child, path);
                    }
                }
            }
        }

        private async Task DeleteFolderAsync()
        {
            var result = await global::Core.Shared.Utilities.Global.GlobalShortcut.LocalUserMessages.PostYesNoAsync((Id, Participants.Me, "string_Question", "string_Question_DeleteFolder"), Selected);
            if (result.IsConfirmed)
            {
                // The selected folder's parent is refreshed even when deletion fails, so the tree
                // matches what is really on disk.
                var deleteResult = await FileRepository.DeleteDirectoryAsync(Selected);
                if (!deleteResult.Succeeded)
                {
                    global::Core.Shared.Utilities.Global.GlobalShortcut.LocalUserMessages.PostWarningWithConfirmation((Participants.Me, Strings.string_Warning, deleteResult.Message));
                }

                await ((BrowseItemViewModel)SelectedItem.HierarchicalItf.ParentItem).RefreshAsync();
            }
        }

        private bool IsDeleteFolderPossible()
        {
            // Deletion is offered only for a non-empty selection that is not a drive root. For
            // "C:\", Path.GetPathRoot returns "C:\", so the command is disabled.
            return Selected.IsNullOrEmpty() == false && Path.GetPathRoot(Selected) != Selected;
        }

        private void FillOptions(IEnumerable<OptionModel> options)
        {
            if (options.IsNullOrEmpty())
            {
                return;
            }

            foreach (var option in options)
            {
                Options.Add(new OptionViewModel(DisposeStack, UIDispatcher, option));
            }
        }

        private void FillCustomButtons(IEnumerable<CustomButtonModel> customButtons)
        {
            if (customButtons.IsNullOrEmpty())
            {
                return;
            }

            foreach (var customButton in customButtons)
            {
                // Each custom button is rebuilt with a wrapper command. The wrapper closes the
                // dialog through RequestCancel and then runs the caller's command.
                CustomButtons.Add(new CustomButtonModel
                {
                    Text = customButton.Text,
                    ToolTip = customButton.ToolTip,
                    Command = CreateCommand(() =>
                    {
                        RequestCancel();
                        customButton.Command.Execute(null);
                    })
                });
            }
        }

        private void FillDevices(IEnumerable<DeviceModel> devices)
        {
            // Devices are added in root path order. Types other than the listed ones are skipped.
            foreach (var deviceModel in devices.OrderBy(x => x.RootPath))
            {
                switch (deviceModel.Type)
                {
                    case DeviceType.Root:
                    case DeviceType.Device:
                    case DeviceType.CD:
                    case DeviceType.Folder:
                    case DeviceType.Network:
                    case DeviceType.Removable:
                    case DeviceType.Ram:
                        Devices.Add(new DeviceViewModel(DisposeStack, UIDispatcher, deviceModel, Configuration.DeviceHeaderDetails, Configuration.ShowDeviceToolTip, deviceViewModel =>
                        {
                            // Records the entry that was selected before the click, so
                            // EnableFavoritesWhenPresentAsync can see whether the user came from
                            // Favorites.
                            PreviousSelectedDevice = GetPreviouslySelectedDevice();
                            SelectMediaDevice(deviceViewModel);
                        }));
                        break;
                }
            }
        }

        private async Task EnableFavoritesWhenPresentAsync(string root)
        {
            DirectoryDetailsModel[] favoritesDirectories;
            // The using scope counts the favorites lookup as an item load, so the loading
            // indicator covers it.
            using (BrowsingFeedback.LoadingItems())
            {
                favoritesDirectories = await FavoritesFromFileRepository.GetFavoritesDirectoriesAsync(root);
            }

            var hasFavorites = favoritesDirectories.Any();
            if (hasFavorites)
            {
                await InitializeFavoritesFileRepository(root, favoritesDirectories);

                // Favorites are selected automatically only when enabled for this root change and
                // the user did not just come from Favorites. Selecting Favorites changes Root
                // again, through SelectMediaDevice.
                if (PreviousSelectedDevice.IsEmpty || PreviousSelectedDevice != Favorites)
                {
                    if (AutoSelectFavorites)
                    {
                        await UIDispatcher.PostAsync(() => SelectMediaDevice(Favorites));
                    }
                }
            }

            AutoSelectFavorites = false;

            ShowFavorites = hasFavorites;

            ShowContent = true;
        }

        /// <summary>
        /// Builds an in-memory repository over the favorite directories and their files. Each
        /// directory name is prefixed with the favorites root path, and the Favorites entry takes
        /// the first device that repository reports.
        /// </summary>
        private async Task InitializeFavoritesFileRepository(string root, IEnumerable<DirectoryDetailsModel> favoritesDirectories)
        {
            var favorites = new Dictionary<DirectoryDetailsModel, FileDetailsModel[]>();

            foreach (var favoriteDirectory in favoritesDirectories)
            {
                var files = await FavoritesFromFileRepository.GetFavoriteFilesAsync(root, favoriteDirectory.Name);
                favorites.Add(new DirectoryDetailsModel
                {
                    Name = Constants.FavoritesRootPath + favoriteDirectory.Name,
                    Modified = favoriteDirectory.Modified,
                }, files);
            }

            FavoritesFileRepository = new FavoritesFileRepository(favorites);
            var devices = await FavoritesFileRepository.GetDevicesAsync();
            Favorites.Update(devices.First());
        }

        /// <summary>
        /// The Recent Files entry is shown only when fetching the files of the repository's first
        /// device succeeds and returns at least one file.
        /// </summary>
        private async Task EnableRecentFilesWhenPresentAsync()
        {
            var devices = await RecentFilesRepository.GetDevicesAsync();
            var device = devices.First();

            var filesResult = await RecentFilesRepository.GetFilesAsync(device.RootPath);
            if (filesResult.Succeeded == false || filesResult.Value.Any() == false)
            {
                return;
            }

            RecentFiles.Update(device);

            ShowRecentFiles = true;
        }

        private DeviceViewModel GetPreviouslySelectedDevice()
        {
            if (Favorites.Selected)
            {
                return Favorites;
            }

            if (RecentFiles.Selected)
            {
                return RecentFiles;
            }

            return SelectedDevice;
        }

        /// <summary>
        /// The entry is marked selected before Root is set, because ApplyRoot reads the Favorites
        /// and RecentFiles selection to choose the repository.
        /// </summary>
        private void SelectMediaDevice(DeviceViewModel deviceViewModel)
        {
            DeSelectMediaDevices();
            deviceViewModel.Selected = true;
            Root = deviceViewModel.Model.RootPath;
        }

        private void DeSelectMediaDevices()
        {
            foreach (var deviceViewModel in Devices)
            {
                deviceViewModel.Selected = false;
            }

            Favorites.Selected = false;
            RecentFiles.Selected = false;
        }

        /// <summary>
        /// A device counts as selected when root starts with its root path. When only the selected
        /// device is to be shown, every other device is hidden.
        /// </summary>
        private void SelectDevice(string root)
        {
            foreach (var deviceViewModel in Devices)
            {
                deviceViewModel.Selected = root.StartsWith(deviceViewModel.Model.RootPath);
                deviceViewModel.Visible = Configuration.OnlyShowSelectedDevice == false || deviceViewModel.Selected;
            }
        }

        /// <summary>
        /// Uses the default collection view rather than Devices directly, so the first item follows
        /// the view's current order and filter.
        /// </summary>
        private void SelectFirstDevice()
        {
            DefaultView.MoveCurrentToFirst();
            Root = ((DeviceViewModel)DefaultView.CurrentItem).RootPath;
        }

        private void HandleDeviceAdded(DeviceModel deviceModel)
        {
            if (IsDisposed)
            {
                return;
            }

            Devices.Add(new DeviceViewModel(DisposeStack, UIDispatcher, deviceModel, Configuration.DeviceHeaderDetails, Configuration.ShowDeviceToolTip, SelectMediaDevice)
            {
                Visible = Configuration.OnlyShowSelectedDevice == false,
                Selected = Root.StartsWith(deviceModel.RootPath)
            });
        }

        private void HandleDeviceUpdated(DeviceModel deviceModel)
        {
            if (IsDisposed)
            {
                return;
            }

            var device = Devices.FirstOrEmpty(x => x.RootPath == deviceModel.RootPath);
            if (device.IsEmpty)
            {
                return;
            }

            device.Update(deviceModel);

            // When the current root's media disappears, the browser falls back to the first
            // device.
            if (device.MediaPresent == false)
            {
                if (Root == device.RootPath)
                {
                    SelectFirstDevice();
                }
            }
        }

        private void HandleDeviceRemoved(DeviceModel deviceModel)
        {
            if (IsDisposed)
            {
                return;
            }

            var device = Devices.FirstOrEmpty(x => x.RootPath == deviceModel.RootPath);
            if (device.IsEmpty)
            {
                return;
            }

            // The removed device is disposed and dropped. If it held the current root, the first
            // remaining device becomes the root.
            DisposeStack.DisposeItem(device);
            Devices.Remove(device);

            if (Root == device.RootPath)
            {
                SelectFirstDevice();
            }
        }

        /// <summary>
        /// Type-ahead for the active dialog. It searches the siblings of the selected item, or the
        /// root's children when nothing is selected, for the first name starting with the typed
        /// text, ignoring case.
        /// </summary>
        private void OnProcessTextInput(TextInput textInput)
        {
            if (IsActive == false)
            {
                return;
            }

            ICollection<BrowseItemViewModel> children;

            if (!SelectedItem.IsEmpty && !SelectedItem.Parent.IsEmpty)
            {
                children = SelectedItem.Parent.Children;
            }
            else if (!RootDirectory.IsEmpty)
            {
                children = RootDirectory.Children;
            }
            else
            {
                return;
            }

            var directory = children.FirstOrEmpty(x => x.Name.StartsWith(textInput.Text, StringComparison.OrdinalIgnoreCase));
            if (directory.IsEmpty)
            {
                return;
            }

            SelectedItem = directory;
            textInput.Handled = true;
        }

        /// <summary>
        /// Wraps the increment and the matching decrement of the item-loader count in one
        /// disposable, so a using block brackets a single load.
        /// </summary>
        IDisposable IBrowsingFeedback.LoadingItems()
        {
            return new DisposableAction(
                ()=> UpdateLoadingState(true, ref _itemLoaders, newState => LoadingItems = newState),
                ()=> UpdateLoadingState(false, ref _itemLoaders, newState => LoadingItems = newState));
        }

        IDisposable IBrowsingFeedback.LoadingPreviews()
        {
            return new DisposableAction(
                () => UpdateLoadingState(true, ref _previewLoaders, newState => LoadingPreviews = newState),
                () => UpdateLoadingState(false, ref _previewLoaders, newState => LoadingPreviews = newState));
        }

        void IBrowsingFeedback.LoadingItems(bool loading)
        {
            UpdateLoadingState(loading, ref _itemLoaders, newState => LoadingItems = newState);
        }

        void IBrowsingFeedback.LoadingPreviews(bool loading)
        {
            UpdateLoadingState(loading, ref _previewLoaders, newState => LoadingPreviews = newState);
        }

        /// <summary>
        /// The count argument is not used. The selection text and command states are simply
        /// recomputed from BrowseItemDependencies.SelectedItems.
        /// </summary>
        void IBrowsingFeedback.SetNrOfSelectedItems(int nrOfSelectedItems)
        {
            RaisePropertyChangedEvent(nameof(Selected));
            InvalidateCommands();
        }

        void IBrowsingFeedback.SetSelectedItem(BrowseItemViewModel item)
        {
            SelectedItem = item;
        }

        BrowseItemViewModel IBrowsingFeedback.GetSelectedItem()
        {
            return SelectedItem;
        }
    }
}
