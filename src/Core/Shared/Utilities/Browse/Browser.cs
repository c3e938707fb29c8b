using Core.Shared.Interfaces.Dialogs;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Translations;

namespace Core.Shared.Utilities.Browse
{
	/// <summary>
	/// Wraps a BrowseViewModel dialog. It keeps the dialog open while the result handler runs, then
	/// closes it.
	/// </summary>
	public sealed class Browser
	{
		public Browser(IDispatcher uiDispatcher, IDialogs dialogs, IFileRepository fileRepository, IPreviewProvider previewProvider, BrowseConfiguration configuration, IEnumerable<OptionModel>? options = null, IEnumerable<CustomButtonModel>? customButtons = null, IFileRepository? recentFilesRepository = null, IFavoritesFromFileRepository? favoritesFromFileRepository = null)
		{
			UIDispatcher = uiDispatcher;
			Dialogs = dialogs;
			FileRepository = fileRepository;
			RecentFilesRepository = recentFilesRepository;
			FavoritesFromFileRepository = favoritesFromFileRepository;
			PreviewProvider = previewProvider;
			Configuration = configuration;
			Options = options;
			CustomButtons = customButtons;
		}

		#region Public Properties
		public IDialog Dialog { get; private set; } = null!;

		public BrowseViewModel ViewModel { get; private set; } = null!;

		#endregion

		#region Private Properties
		private IDispatcher UIDispatcher { get; }

		private IDialogs Dialogs { get; }

		private IFileRepository FileRepository { get; }

		private IFileRepository? RecentFilesRepository { get; }

		private IFavoritesFromFileRepository? FavoritesFromFileRepository { get; }

		private IPreviewProvider PreviewProvider { get; }

		private BrowseConfiguration Configuration { get; }

		private IEnumerable<OptionModel>? Options { get; }

		private IEnumerable<CustomButtonModel>? CustomButtons { get; }

		/// <summary>
		/// Guards against showing twice. It is reset when the Closed notification is handled, or when
		/// showing fails before a dialog is open.
		/// </summary>
		private bool Showing { get; set; }

		private Func<BrowseViewModel, Task>? OnDialogResultTask { get; set; }

		private Action? OnDialogClosedAction { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Show folder browser
		/// </summary>
		/// <param name="path">Path to browse, if blank, then root media items are shown</param>
		/// <param name="title">The window title.</param>
		/// <param name="parentId">If not null, create a new ViewId for this dialog using parentId as base name - so that separate browser's can be opened for roots of file systems</param>
		/// <returns>Browser instance object</returns>
		public async Task<Browser> ShowAsync(string path, string? title = null, string? parentId = null)
		{
			// A second call while showing returns at once without a dialog, so Dialog and
			// ViewModel may still be unset if the first call has not reached ShowDialogAsync.
			if (Showing)
			{
				return this;
			}

			Showing = true;

			try
			{
				var updatedArgs = await ValidatePathAsync((path, title, parentId));

				await ShowDialogAsync(updatedArgs);
			}
			catch when (Dialog?.Task.IsCompleted != false)
			{
				// No dialog is open, so no Closed notification comes to reset Showing.
				Showing = false;
				throw;
			}

			return this;
		}

		public Browser OnDialogResult(Func<BrowseViewModel, Task> dialogResultTask)
		{
			OnDialogResultTask = dialogResultTask;
			return this;
		}

		public Browser OnDialogClosed(Action dialogClosedAction)
		{
			OnDialogClosedAction = dialogClosedAction;
			return this;
		}
		#endregion

		#region Private Methods
		private async Task<(string path, string? title, string? parentId)> ValidatePathAsync((string path, string? title, string? parentId) args)
		{
			// A blank path is kept, so that the root media items are shown.
			if (args.path.IsNullOrEmpty())
			{
				return args;
			}

			string fullPath = await FileRepository.GetFullPathAsync(args.path);

			// When the full path is empty, the raw path is kept so the directory check below can
			// still match it.
			if (fullPath.IsNullOrEmpty())
			{
				// If get full path fails, then will show the first root path - which is not the what the user wants.
				fullPath = args.path;
			}

			// A file path shows the file's folder; any other path that is not an existing directory
			// falls back to the repository's CommonApplicationData folder.
			if (!await FileRepository.DirectoryExistsAsync(fullPath))
			{
				// Root does not exist, perhaps file path is set instead
				// Current FileSystem root path will be used if no match
				fullPath = await FileRepository.FileExistsAsync(fullPath)
					? Path.GetDirectoryName(fullPath)
					: await FileRepository.GetSpecialFolderAsync(Environment.SpecialFolder.CommonApplicationData);
			}

			args.path = fullPath;

			return (args.path, args.title, args.parentId);
		}

		private async Task ShowDialogAsync((string path, string? title, string? parentId) args)
		{
			string root = await GetPathRootAsync(args.path);

			Dialog = Dialogs.Show(showArgs => new BrowseViewModel(showArgs.disposeStack, showArgs.dispatcher, Dialogs, FileRepository, PreviewProvider, Configuration, RecentFilesRepository, FavoritesFromFileRepository, Options, CustomButtons)
			{
				Root = root,
				Title = args.title ?? Strings.string_Title_Browse,
			},
			args.parentId);

			ViewModel = Dialog.GetDialogContext<BrowseViewModel>();

			// We leave it to OnDialogResultTask to decide when dialog is closed.
			// Need to block close to allow dialog to be updated
			Dialog.DialogContext.BlockClose = true;

			// Results are posted to the UI dispatcher because the result handler touches dialog
			// state.
			Dialog.Notifications.CancelRequested.Associate(Dialog.DisposeStack, x => UIDispatcher.PostAsync(() => SetDialogResultAsync(x, DialogResult.Cancel)));
			Dialog.Notifications.OKRequested.Associate(Dialog.DisposeStack, x => UIDispatcher.PostAsync(() => SetDialogResultAsync(x, DialogResult.Ok)));
			// Closed fires after the dialog.Close call in SetDialogResultAsync, and the dispose
			// work attached to it runs last.
			Dialog.Notifications.Closed.Associate(Dialog.DisposeStack, _ => UIDispatcher.Post(DialogClosed));

			// 3rd party plugins could view selected items using Dialog.DialogContext property as BrowseViewModel
			// 3rd party plugins could call Dialog.Notifications.Closed

			if (!string.IsNullOrEmpty(args.path))
			{
				await ViewModel.SelectDirectoryAsync(args.path);
			}
		}

		private async Task SetDialogResultAsync(IDialog dialog, DialogResult dialogResult)
		{
			// The result is set before the handler runs so it can read DialogResult.
			dialog.DialogContext.DialogResult = dialogResult;

			BrowseViewModel context = dialog.GetDialogContext<BrowseViewModel>();

			context.SaveConfiguration();

			// The dialog is hidden rather than closed so that the context stays alive while the
			// handler runs.
			dialog.Hide();

			try
			{
				if (OnDialogResultTask is not null)
				{
					await OnDialogResultTask(context);
				}
			}
			finally
			{
				// The dialog is closed even when the handler throws, so Closed still resets Showing.
				dialog.Close();
			}
		}

		private void DialogClosed()
		{
			Showing = false;
			OnDialogClosedAction?.Invoke();
		}

		private async Task<string> GetPathRootAsync(string path)
		{
			try
			{
				string root = await FileRepository.GetPathRootAsync(path);

				// An empty root or an exception falls back to the path itself, so Root is never
				// empty unless the path is.
				return string.IsNullOrEmpty(root) ? path : root;
			}
			catch
			{
				return path;
			}
		}
		#endregion
	}
}
