/*
 * Models one node of a lazily loaded file tree for a WPF tree view. Each node wraps a
 * FileDetailsModel, reads its children from Dependencies.FileRepository the first time Children is
 * read, and shows them through a sorted default collection view. All nodes share one
 * BrowseItemViewModelDependencies object, which carries the root, the shared list of selected
 * files, sorting, configuration and the feedback sink for loading, selection and count updates.
 * Listings run off the UI thread and are posted back through UIDispatcher at background priority
 * before the children collection is replaced. Expanding a node sorts it and requests child
 * previews, collapsing cancels them, and path lookup walks the tree one segment at a time, loading
 * levels as it goes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.Log;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Interfaces.UserMessageService;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Global;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.MVVM;
using Core.Shared.Utilities.Process;

namespace Core.Shared.Utilities.Browse;

public sealed class BrowseItemViewModel : ViewModelBase, Core.Shared.Interfaces.Models.IHierarchical
{
    #region Constructors

    /// <summary>
    /// Builds a designer-tree child. The completed loading source set below makes Loaded true, so
    /// reading its Children never starts a file-system load.
    /// </summary>
    private BrowseItemViewModel(
        BrowseItemViewModelDependencies dependencies,
        BrowseItemViewModel parent,
        FileDetailsModel model
    )
    {
        Dependencies = dependencies;
        Parent = parent;
        Model = model;
        // Depth counts from 1 at the root, so a direct child of the root is level 2.
        Level = parent.Level + 1;

        Dependencies = dependencies;
        Parent = parent;

        ObservableCollectionEx<BrowseItemViewModel> children = SetProperty(new ObservableCollectionEx<BrowseItemViewModel>(), nameof(Children));
        DefaultView = CollectionViewSource.GetDefaultView(children);

        LoadingTaskCompletionSource = new TaskCompletionSource<bool>();
        LoadingTaskCompletionSource.SetResult(true);
    }

    public BrowseItemViewModel()
    {
        // The body runs only inside the designer; at run time the instance stays empty.
        if (!HostingEnvironment.RunningInDesigner())
        {
            return;
        }
    }

    public BrowseItemViewModel(BrowseItemViewModelDependencies dependencies)
    {
        // Designer-only root: outside the designer it returns at once with Dependencies unset;
        // inside, it lists C:\ synchronously and builds one level of children.
        if (!HostingEnvironment.RunningInDesigner())
        {
            return;
        }

        Dependencies = dependencies;
        Dependencies.Root = this;

        // A new root starts a new selection, so files selected under an earlier root are dropped
        // from the shared list.
        Dependencies.SelectedItems.Clear();

        Level = 1;

        ObservableCollectionEx<BrowseItemViewModel> children = SetProperty(new ObservableCollectionEx<BrowseItemViewModel>(), nameof(Children));
        DefaultView = CollectionViewSource.GetDefaultView(children);

        Result<(FileDetailsModel[], DirectoryDetailsModel[])> filesAndDirectories = Dependencies.FileRepository.GetFilesAndDirectoriesAsync("C:\\").GetSafeResult();
        if (!filesAndDirectories.Succeeded)
        {
            return;
        }

        // Directories are placed before files; an empty listing leaves the node with no children.
        List<FileDetailsModel> files = filesAndDirectories.Value.Item2.Concat(filesAndDirectories.Value.Item1).ToList();
        if (files.Any())
        {
            foreach (FileDetailsModel file in files)
            {
                children.Add(new BrowseItemViewModel(Dependencies, this, file));
            }

            children.First().PreviewModel = new PreviewModel
            {
                HasAlert = true
            };
        }

        // A completed source makes Loaded true, so GetChildren will not start a real load over
        // these designer children.
        LoadingTaskCompletionSource = new TaskCompletionSource<bool>();
        LoadingTaskCompletionSource.SetResult(true);
    }

    /// <summary>
    /// Run-time root with the empty parent, level 1, starting expanded. The expand handler's
    /// SortAsync and LoadPreviews find nothing loaded yet, so they do nothing; children load on the
    /// first read of Children.
    /// </summary>
    public BrowseItemViewModel(
        IDisposeStack disposeStack,
        IDispatcher uiDispatcher,
        BrowseItemViewModelDependencies dependencies,
        FileDetailsModel model)
        : base(disposeStack, uiDispatcher)
    {
        Dependencies = dependencies;
        Dependencies.Root = this;
        Dependencies.SelectedItems.Clear();

        Parent = Empty<BrowseItemViewModel>.Instance;
        Model = model;
        Level = 1;

        IsExpanded = true;
    }

    public BrowseItemViewModel(
        IDisposeStack disposeStack,
        IDispatcher uiDispatcher,
        BrowseItemViewModelDependencies dependencies,
        BrowseItemViewModel parent,
        FileDetailsModel model)
        : base(disposeStack, uiDispatcher)
    {
        Dependencies = dependencies;
        Parent = parent;
        Model = model;
        Level = parent.Level + 1;

        // Nodes open down to the configured depth: with ExpandUntilLevel 2, the root's children
        // (level 2) start expanded and the grandchildren (level 3) start collapsed.
        IsExpanded = Level <= Dependencies.Configuration.ExpandUntilLevel;

        ExtractCommand = CreateCommand(ExtractFile, () => CanExtract);

        // Disposing the shared stack cancels this node's pending preview request.
        DisposeStack.Push(new DisposableAction(CancelPreview));
    }

    #endregion

    #region Properties

    private BrowseItemViewModelDependencies Dependencies { get; }

    private bool IsItemSelected { get; set; }

    private TaskCompletionSource<bool> LoadingTaskCompletionSource { get; set; }

    private Task LoadingTask => LoadingTaskCompletionSource?.Task;

    /// <summary>
    /// LoadingTask is null until the first load, so Loaded is false then; each load installs a new
    /// source, so Loaded also turns false while a reload runs.
    /// </summary>
    private bool Loaded => LoadingTask?.IsCompleted ?? false;

    private ICollectionView DefaultView { get; set; }

    public BrowseItemViewModel Parent { get; }

    public int Level { get; }

    public string Name => Model.ShortName;

    public string NameWithoutExtension => Model.NameWithoutExtension;

    public string Path => Model.ResolvedName;

    public bool IsDirectory => Model.IsDirectory;

    public bool IsFile => !Model.IsDirectory;

    public string Extension => Model.Extension;

    public ulong FileSize => Model.Size;

    public DateTime DateModified => Model.Modified;

    public string NameToolTip
    {
        get
        {
            // An empty string hides the tooltip when the configuration turns it off; otherwise the
            // tooltip is the full resolved path.
            if (!Dependencies.Configuration.ShowNameToolTip)
            {
                return string.Empty;
            }

            return Path;
        }
    }

    public bool Loading
    {
        get => GetProperty<bool>();
        // Each new value is forwarded to BrowsingFeedback so the feedback sink tracks loading
        // state.
        private set => SetProperty(value, null, args => { Dependencies.BrowsingFeedback.LoadingItems(args.newValue); });
    }

    public bool LoadingPreview
    {
        get => GetProperty<bool>();
        private set => SetProperty(value, null, args => { Dependencies.BrowsingFeedback.LoadingPreviews(args.newValue); });
    }

    /// <summary>
    /// Reading this can start IO: GetChildren creates the collection on first use and begins a load
    /// if none has run or is running. Code that must not trigger a load reads the backing value
    /// with GetProperty(false, ...) instead.
    /// </summary>
    public ObservableCollectionEx<BrowseItemViewModel> Children => GetChildren();

    /// <summary>
    /// A bound read requests the preview through LoadPreview, passing the dummy view in place of
    /// the parent's view.
    /// </summary>
    public string Preview => LoadPreview(DummyEditableCollectionView.Instance);

    public bool HasAlert => PreviewModel.HasAlert;

    public bool IsExpanded
    {
        get => GetProperty<bool>();
        // Expanding sorts this node and its loaded descendants and asks for child previews;
        // collapsing from an expanded state cancels the children's pending preview requests.
        set => SetProperty(value, null, args =>
              {
                  if (args.newValue)
                  {
                      SortAsync();
                      LoadPreviews();
                  }
                  else if (args.oldValue)
                  {
                      CancelPreviews();
                  }
              });
    }
    public bool IsSelected
    {
        get => GetProperty<bool>();
        set
        {
            // An unchanged value is ignored, so children and parent are not updated again.
            if (value == IsSelected)
            {
                return;
            }

            if (value)
            {
                SetIsSelected();
            }
            else
            {
                ResetIsSelected();
                // Deselecting also clears the parent's own flag, one level up only; the parent's
                // other children keep their state.
                Parent.ResetIsSelected();
            }

            // Only direct file children follow; subfolders are left as they are. Reading Children
            // here may start a load, and children that arrive later are not selected by this call.
            UpdateChildrenSelection(value);
        }
    }

    /// <summary>
    /// Only files inside an archive-backed repository can be extracted.
    /// </summary>
    public bool CanExtract => IsFile && Dependencies.FileRepository.IsArchive;

    public Core.Shared.Interfaces.Models.IHierarchical HierarchicalItf => this;

    bool Core.Shared.Interfaces.Models.IHierarchical.IsEmpty => base.IsEmpty;

    IList<Core.Shared.Interfaces.Models.IHierarchical> Core.Shared.Interfaces.Models.IHierarchical.Items
    {
        get
        {
            if (DefaultView == null)
            {
                return Array.Empty<Core.Shared.Interfaces.Models.IHierarchical>();
            }

            // Items follow the view's current sort order, not the order of the underlying
            // collection.
            return DefaultView.Cast<Core.Shared.Interfaces.Models.IHierarchical>().ToList();
        }
    }

    Core.Shared.Interfaces.Models.IHierarchical Core.Shared.Interfaces.Models.IHierarchical.RootItem => Dependencies.Root;

    Core.Shared.Interfaces.Models.IHierarchical Core.Shared.Interfaces.Models.IHierarchical.ParentItem => Parent;

    bool Core.Shared.Interfaces.Models.IHierarchical.IsItemExpanded
    {
        get => IsExpanded;
        set => IsExpanded = value;
    }

    bool Core.Shared.Interfaces.Models.IHierarchical.IsItemSelected
    {
        // The getter asks the feedback sink, but the setter compares with the local IsItemSelected
        // flag, so setting the same value twice publishes nothing. Clearing publishes the empty
        // instance, not null.
        get => Dependencies.BrowsingFeedback.GetSelectedItem() == this;
        set
        {
            if (IsItemSelected == value)
            {
                return;
            }

            IsItemSelected = value;

            Dependencies.BrowsingFeedback.SetSelectedItem(value ? this : Empty<BrowseItemViewModel>.Instance);
        }
    }

    public ICommandEx ExtractCommand { get; }

    private PreviewModel FolderPreview { get; } = new();

    private PreviewModel NoPreview { get; } = new() { Description = Strings.string_NoPreview };

    /// <summary>
    /// Starts as the empty instance; LoadPreview treats an empty model as not yet loaded and
    /// replaces it with NoPreview, FolderPreview or the provider's result.
    /// </summary>
    private PreviewModel PreviewModel { get; set; } = Empty<PreviewModel>.Instance;

    private static Core.Shared.Interfaces.Log.ILog Log { get; } = LogFactory.GetLog(typeof(BrowseItemViewModel));

    public FileDetailsModel Model { get; } = Empty<FileDetailsModel>.Instance;

    #endregion

    #region Public Methods

    public async Task RefreshAsync()
    {
        // This reloads even when the node has already loaded, and replaces the existing children
        // once the load finishes. Children that were never read are created, which starts their
        // first load.
        ObservableCollectionEx<BrowseItemViewModel> children = GetProperty<ObservableCollectionEx<BrowseItemViewModel>>(false, null, nameof(Children));
        // No collection means no load was ever started; GetChildren creates it and starts the
        // first load, which is not awaited here.
        if (children == null)
        {
            GetChildren();
            return;
        }

        await LoadChildrenAsync(children);
    }

    public void SortAsync()
    {
        // Sorting waits until the node is expanded and its children are in. The sort is applied to
        // this node's view, then each child repeats the same checks.
        if (!IsExpanded || !Loaded || Loading)
        {
            return;
        }

        ObservableCollectionEx<BrowseItemViewModel> children = Children;
        if (children.IsNullOrEmpty())
        {
            return;
        }

        ApplySorting(Dependencies.Sorting);

        foreach (BrowseItemViewModel child in children)
        {
            child.SortAsync();
        }
    }

    public async Task SelectDirectoryAsync(string path, Action<BrowseItemViewModel> actionWhenFound)
    {
        // Splits on the platform separator and drops empty segments, so "C:\Data\Logs\" gives C:,
        // Data and Logs. The path needs at least one segment, because Last() throws on an empty
        // list.
        List<string> directories = path.Split(System.IO.Path.DirectorySeparatorChar).Where(x => !x.IsNullOrEmpty()).ToList();
        List<string>.Enumerator enumerator = directories.GetEnumerator();
        // Puts the enumerator on the first segment, which this node's own Name must match.
        enumerator.MoveNext();

        // The struct enumerator is boxed once when passed as IEnumerator<string>, so every
        // recursive call advances that same shared position.
        await SelectDirectoryAsync(enumerator, directories.Last(), actionWhenFound);
    }

    public override string ToString() => Path;

    #endregion

    #region Helper Methods

    private async Task ExtractFile()
    {
        // Copies into Downloads under the user profile and keeps the file name, so a Path ending
        // in report.txt becomes %USERPROFILE%\Downloads\report.txt.
        string targetFile = System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%USERPROFILE%\\Downloads"), System.IO.Path.GetFileName(Path));
        Result<FileDetailsModel> result = await Dependencies.FileRepository.CopyFileAsync(Path, targetFile);
        // On success Explorer opens with the copy selected; on failure the repository's message is
        // shown as a warning.
        if (result.Succeeded)
        {
            IOUtils.SelectFileInExplorer(targetFile);
        }
        else
        {
            GlobalShortcut.LocalUserMessages.PostWarningWithConfirmation((Participants.Me, Strings.string_Warning, result.Message));
        }
    }

    private ObservableCollectionEx<BrowseItemViewModel> GetChildren()
    {
        ObservableCollectionEx<BrowseItemViewModel> children = GetProperty<ObservableCollectionEx<BrowseItemViewModel>>(false, null, nameof(Children));
        if (children == null)
        {
            // The first read creates the collection and its view and applies the current sorting
            // before any item is added.
            children = SetProperty(new ObservableCollectionEx<BrowseItemViewModel>(), nameof(Children));
            DefaultView = CollectionViewSource.GetDefaultView(children);
            ApplySorting(Dependencies.Sorting);
        }

        if (Loaded || Loading)
        {
            return children;
        }

        // Not awaited: the caller gets the still-empty collection, which is filled later on the UI
        // thread.
        LoadChildrenAsync(children);

        return children;
    }

    private void ApplySorting(SortingViewModel sorting)
    {
        // Directories sort first (IsDirectory descending puts true before false), then the chosen
        // key in the configured direction, with Name ascending breaking ties. For example,
        // FileSize descending lists folders first, then files from largest to smallest, with equal
        // sizes ordered by name.
        SortDescriptionCollection sortDescriptions =
        [
            new SortDescription(nameof(IsDirectory), ListSortDirection.Descending)
        ];
        switch (sorting.SortingKey)
        {
            case nameof(Extension):
                sortDescriptions.Add(new SortDescription(nameof(Extension), sorting.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending));
                sortDescriptions.Add(new SortDescription(nameof(Name), ListSortDirection.Ascending));
                break;
            case nameof(DateModified):
                sortDescriptions.Add(new SortDescription(nameof(DateModified), sorting.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending));
                sortDescriptions.Add(new SortDescription(nameof(Name), ListSortDirection.Ascending));
                break;
            case nameof(FileSize):
                sortDescriptions.Add(new SortDescription(nameof(FileSize), sorting.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending));
                sortDescriptions.Add(new SortDescription(nameof(Name), ListSortDirection.Ascending));
                break;
            case nameof(HasAlert):
                sortDescriptions.Add(new SortDescription(nameof(HasAlert), sorting.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending));
                sortDescriptions.Add(new SortDescription(nameof(Name), ListSortDirection.Ascending));
                break;
            default:
                // Any other key, including Name, sorts by name alone in the configured direction.
                sortDescriptions.Add(new SortDescription(nameof(Name), sorting.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending));
                break;
        }

        // Leaves the view alone when the descriptions already match, so expanding a node does not
        // re-sort it each time.
        if (DefaultView.SortDescriptions.AreSame(sortDescriptions))
        {
            return;
        }

        using IDisposable defer = DefaultView.DeferRefresh();
        // Inside DeferRefresh, clearing and re-adding cause a single re-sort, which runs when
        // defer is disposed at the end of the method.
        DefaultView.SortDescriptions.Clear();
        foreach (SortDescription sortDescription in sortDescriptions)
        {
            DefaultView.SortDescriptions.Add(sortDescription);
        }
    }

    private void SetIsSelected()
    {
        SetProperty(true, nameof(IsSelected));

        // Only files enter the shared list. The Contains check keeps an item from being added
        // twice, and the new count goes to the feedback sink.
        if (IsFile && !Dependencies.SelectedItems.Contains(this))
        {
            Dependencies.SelectedItems.Add(this);
            Dependencies.BrowsingFeedback.SetNrOfSelectedItems(Dependencies.SelectedItems.Count);
        }
    }

    private void ResetIsSelected()
    {
        SetProperty(false, nameof(IsSelected));

        if (IsFile)
        {
            Dependencies.SelectedItems.Remove(this);
            Dependencies.BrowsingFeedback.SetNrOfSelectedItems(Dependencies.SelectedItems.Count);
        }
    }

    private void UpdateChildrenSelection(bool isSelected)
    {
        ObservableCollectionEx<BrowseItemViewModel> children = Children;
        if (children == null)
        {
            return;
        }

        IEnumerable<BrowseItemViewModel> files = children.Where(child => child.IsFile);
        foreach (BrowseItemViewModel file in files)
        {
            if (isSelected)
            {
                file.SetIsSelected();
            }
            else
            {
                file.ResetIsSelected();
            }
        }
    }

    private async Task<BrowseItemViewModel> SelectDirectoryAsync(
        IEnumerator<string> directories,
        string lastDirectory,
        Action<BrowseItemViewModel> actionWhenFound)
    {
        string directory = directories.Current;
        // The last segment is recognised by identity, not text: Split makes a separate string for
        // each segment, so for Data\x\Data only the final Data ends the walk.
        bool isLastDirectory = ReferenceEquals(directory, lastDirectory);

        // A mismatch returns the empty instance, which tells the caller to try the next sibling.
        if (!Name.Equals(directory, StringComparison.OrdinalIgnoreCase))
        {
            return Empty<BrowseItemViewModel>.Instance;
        }

        if (isLastDirectory)
        {
            actionWhenFound(this);
            return this;
        }

        // Starts loading if no load ever ran, then waits for the current load so Children holds
        // real items before the walk goes deeper.
        if (!Loaded && !Loading)
        {
            GetChildren();
        }

        if (Loading)
        {
            await LoadingTask;
        }

        return await SelectDirectoryAsync(Children, directories, lastDirectory, actionWhenFound);
    }

    private static async Task<BrowseItemViewModel> SelectDirectoryAsync(
        IEnumerable<BrowseItemViewModel> items,
        IEnumerator<string> directories,
        string lastDirectory,
        Action<BrowseItemViewModel> actionWhenFound)
    {
        // Advances once for the whole sibling list, so every sibling is compared against the same
        // next segment.
        directories.MoveNext();
        foreach (BrowseItemViewModel item in items)
        {
            BrowseItemViewModel result = await item.SelectDirectoryAsync(directories, lastDirectory, actionWhenFound);
            if (!result.IsEmpty)
            {
                return result;
            }
        }

        return Empty<BrowseItemViewModel>.Instance;
    }

    private Task LoadChildrenAsync(ObservableCollectionEx<BrowseItemViewModel> children)
    {
        // Files never get a loading source, so each read of their Children comes back here and
        // returns at once with an empty collection.
        if (IsFile)
        {
            return Task.CompletedTask;
        }

        // A fresh source replaces the completed one, so Loaded becomes false until
        // OnChildrenLoaded completes it. Each load completes its own source, so a load that is
        // replaced by a refresh still releases those awaiting it.
        TaskCompletionSource<bool> loadingTaskCompletionSource = LoadingTaskCompletionSource = new TaskCompletionSource<bool>();
        Loading = true;

        // The continuation runs whether the listing succeeded or not. Callers that need the
        // children wait on LoadingTask, which completes inside the posted UI work.
        return GetChildrenAsync().ContinueWith(x =>
        {
            OnChildrenLoaded(children, x, loadingTaskCompletionSource);
        });
    }

    private void OnChildrenLoaded(
        ObservableCollectionEx<BrowseItemViewModel> children,
        Task<ICollection<FileDetailsModel>> x,
        TaskCompletionSource<bool> loadingTaskCompletionSource)
    {
        // Runs on the UI thread at background priority because it replaces the bound collection.
        UIDispatcher.Post(() =>
        {
            if (IsDisposed)
            {
                // A disposed node still completes its source, with false, so anything awaiting it
                // is released; its children are left untouched.
                loadingTaskCompletionSource.SetResult(false);
                Loading = !Loaded;
                return;
            }

            IEnumerable<FileDetailsModel> items;
            // Over the limit, only the MaxItemsPerLevel most recently modified entries are kept
            // and the node gets an alert preview. For example, a limit of 500 with 1200 entries
            // shows the 500 newest and "Folder has too many items (1200)".
            if (x.Result.Count > Dependencies.Configuration.MaxItemsPerLevel)
            {
                Log.WriteInfo($"{Path} contains too many items ({x.Result.Count}).");
                PreviewModel = new PreviewModel
                {
                    HasAlert = true,
                    Description = $"Folder has too many items ({x.Result.Count})"
                };

                RaisePropertyChangedEvent(nameof(Preview));
                RaisePropertyChangedEvent(nameof(HasAlert));
                items = x.Result.OrderByDescending(i => i.Modified)
                    .Take(Dependencies.Configuration.MaxItemsPerLevel);
            }
            else
            {
                items = x.Result;
            }

            // Each load replaces the whole collection with new nodes that share this node's
            // dispose stack, dispatcher and dependencies.
            children.ClearAndAddRange(items.Select(item =>
                new BrowseItemViewModel(DisposeStack, UIDispatcher, Dependencies, this, item)));

            loadingTaskCompletionSource.SetResult(true);
            // A later load that is still running keeps Loading set.
            Loading = !Loaded;

            // Previews are requested only for expanded nodes; collapsed nodes ask for them when
            // expanded.
            if (IsExpanded)
            {
                LoadPreviews();
            }
        }, DispatcherPriority.Background);
    }

    private async Task<ICollection<FileDetailsModel>> GetChildrenAsync()
    {
        List<FileDetailsModel> items = [];

        // ConfigureAwait(false) keeps the rest of this method off the UI thread; OnChildrenLoaded
        // posts back to the UI thread itself.
        Result<(FileDetailsModel[] files, DirectoryDetailsModel[] directories)> filesAndDirectories = await Dependencies.FileRepository.GetFilesAndDirectoriesAsync(Path).ConfigureAwait(false);
        if (!filesAndDirectories.Succeeded)
        {
            // A failed listing returns an empty list, which OnChildrenLoaded turns into an empty
            // collection without showing any error.
            return items;
        }

        // Directories are always included; files only when ShowFiles is on.
        items.AddRange(filesAndDirectories.Value.directories);

        if (Dependencies.Configuration.ShowFiles)
        {
            items.AddRange(filesAndDirectories.Value.files);
        }

        return items;
    }

    private void LoadPreviews()
    {
        // Reads the backing value, so a node whose children never loaded is not made to load here.
        ObservableCollectionEx<BrowseItemViewModel> children = GetProperty<ObservableCollectionEx<BrowseItemViewModel>>(false, null, nameof(Children));
        if (children.IsNullOrEmpty())
        {
            return;
        }

        IEditableCollectionView editableCollectionView = (IEditableCollectionView)DefaultView;
        // Requests go out newest first by DateModified.
        foreach (BrowseItemViewModel child in children.OrderByDescending(child => child.DateModified))
        {
            child.LoadPreview(editableCollectionView);
        }

        // When sorting by HasAlert, the view is re-sorted once the requests have been issued.
        if (Dependencies.Sorting.SortingKey == nameof(HasAlert))
        {
            DefaultView.Refresh();
        }
    }

    private string LoadPreview(IEditableCollectionView editableCollectionView)
    {
        // An empty node, or one that already holds a preview, returns the stored description, so
        // repeated binding reads do not request again.
        if (IsEmpty || !PreviewModel.IsEmpty)
        {
            return PreviewModel.Description;
        }

        if (!Dependencies.PreviewProvider.SupportsPreview)
        {
            PreviewModel = NoPreview;
            return PreviewModel.Description;
        }

        if (IsDirectory)
        {
            PreviewModel = FolderPreview;
            RaisePropertyChangedEvent(nameof(Preview));
            return PreviewModel.Description;
        }

        // Files are requested asynchronously, with IsDisposed passed to the provider as its cancel
        // check. The result is applied later on the UI thread, while this call returns the loading
        // text at once.
        LoadingPreview = true;

        Dependencies.PreviewProvider.GetPreviewForAsync(Path, () => IsDisposed).ContinueWith(x =>
        {
            UIDispatcher.Post(() =>
            {
                SetPreview(x.Result, editableCollectionView);
            }, DispatcherPriority.Background);
        });

        return Strings.string_LoadingPreview;
    }

    private void CancelPreviews()
    {
        ObservableCollectionEx<BrowseItemViewModel> children = GetProperty<ObservableCollectionEx<BrowseItemViewModel>>(false, null, nameof(Children));
        if (children == null)
        {
            return;
        }

        foreach (BrowseItemViewModel child in children)
        {
            child.CancelPreview();
        }
    }

    private void CancelPreview()
    {
        // Only a pending request is cancelled; the provider is told which one by path.
        if (IsEmpty || !LoadingPreview)
        {
            return;
        }

        LoadingPreview = false;
        RaisePropertyChangedEvent(nameof(Preview));

        Dependencies.PreviewProvider.CancelPreview(Path);
    }

    private void SetPreview(Result<PreviewModel> previewResult, IEditableCollectionView editableCollectionView)
    {
        // Must run on the UI thread because it edits an item of a bound view.
        UIDispatcher.ThrowWhenIAmNotOnYourThread();

        if (IsDisposed)
        {
            return;
        }

        // The preview is swapped inside the edit scope on the parent's view, so the view can place
        // the item again when it commits.
        using (editableCollectionView.EditItemSafe(this))
        {
            if (previewResult.Succeeded)
            {
                PreviewModel = previewResult.Value;

                // An empty description from the provider is replaced, in the returned model
                // itself, with the no-preview text.
                if (PreviewModel.Description.IsNullOrEmpty())
                {
                    PreviewModel.Description = Strings.string_NoPreview;
                }
            }
            else
            {
                // A failed request falls back to the shared NoPreview model.
                PreviewModel = NoPreview;
            }
        }

        LoadingPreview = false;
        RaisePropertyChangedEvent(nameof(Preview));
        RaisePropertyChangedEvent(nameof(HasAlert));
    }
    #endregion
}
