/*
 * Shows a browse dialog over a set of zip archives, extracts the files and folders the user picks
 * into a temp directory and hands the extracted files to a callback. ShowAsync builds one dispose
 * stack for the ZipBrowser, the zip repository and the preview provider, changes the configuration
 * for multi-selection and wires a Browser whose result handler extracts on OK and whose closed
 * handler disposes the stack. The OnClosed and OnFilesExtracted callbacks are read only when a
 * dialog result arrives. Extraction turns folder selections into files and copies each one to a
 * unique temp file.
 */
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dialogs;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.UserMessageService;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dialogs;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Global;
using Core.Shared.Utilities.MediaService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Browse
{
	public sealed class ZipBrowser
	{
		// Must be accessed from ui dispatcher
		private ZipBrowser(IDisposeStack disposeStack, IDialogs dialogs, string tempDirectory)
		{
			DisposeStack = disposeStack;
			this.Dialogs = dialogs;
			TempDirectory = tempDirectory;
		}

		#region Properties
		private IDisposeStack DisposeStack { get; }

		private IDialogs Dialogs { get; }
		#endregion

		#region Private Properties
		private string TempDirectory { get; }

		/// <summary>
		/// Called on every dialog result, OK or Cancel, after any extraction; an OK with nothing
		/// selected calls it without extracting.
		/// </summary>
		private Action<BrowseViewModel>? ClosedAction { get; set; }

		/// <summary>
		/// Called only when at least one file was extracted; if every copy fails it is skipped.
		/// </summary>
		private Func<FileDetailsModel[], Task>? FilesExtractedAction { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// The extension comparison ignores case, so "Archive.ZIP" matches if ".zip" is in
		/// SupportedExtensions; a file with no extension yields an empty string.
		/// </summary>
		public static bool Supports(string fileName)
		{
			string fileExtension = Path.GetExtension(fileName);
			return ZipFileRepository.SupportedExtensions.Any(x => x.CompareIgnoreCase(fileExtension));
		}

		/// <param name="uiDispatcher">For showing file browser dialog</param>
		/// <param name="dispatcher">For getting files</param>
		public static async Task<ZipBrowser> ShowAsync(IDispatcher uiDispatcher, IDispatcher dispatcher, IDispatcher dispatcherForNotifications, IDispatcher dispatcherForFavorites, IDialogs dialogs, IPreviewProvider previewProvider, BrowseConfiguration configuration, ICollection<string> zipFiles, ICollection<FavoriteFilesModel> allFavoriteFilesModels, string tempDirectory)
		{
			// Owned by this call and disposed only when the dialog's Closed notification runs the
			// OnDialogClosed handler.
			DisposeStack disposeStack = new DisposeStack();

			ZipBrowser chooseZipFolders = new(disposeStack, dialogs, tempDirectory);
			ZipFileRepository zipFileRepository = new(disposeStack, dispatcher, dispatcherForNotifications, zipFiles);
			FavoritesFromFileRepository favoritesFromFileRepository = new(dispatcherForFavorites, zipFileRepository, allFavoriteFilesModels);
			ZipFilePreviewProvider zipFilePreviewProvider = new(disposeStack, previewProvider, zipFileRepository, tempDirectory);

			// Set configuration for extracting
			configuration.ShowFiles = true;
			configuration.ShowFavorites = true;
			configuration.ExpandUntilLevel = 1;
			configuration.AllowMultiFolderSelection = true;
			configuration.AllowMultiFileSelection = true;
			configuration.DeviceHeaderDetails = DeviceHeaderDetails.RootPath; // Don't want to change this
			configuration.ShowNameToolTip = true;       // Show tooltip for full names for duplicate folders and files

			// No options, custom buttons or recent-files repository; only the favorites repository
			// is passed.
			Browser browser = new(uiDispatcher, dialogs, zipFileRepository, zipFilePreviewProvider, configuration, null, null, null, favoritesFromFileRepository);

			browser.OnDialogResult(async (BrowseViewModel context) =>
			{
				if (context.DialogContextItf.DialogResult == DialogResult.Ok)
				{
					FileDetailsModel[] selectedItems = context.GetMultiSelection();
					// An empty OK selection counts as a close, so the closed action still runs
					// once and nothing is extracted.
					if (selectedItems.IsNullOrEmpty())
					{
						chooseZipFolders.ClosedAction?.Invoke(context);
						return;
					}

					FileDetailsModel[] extractedFiles = await chooseZipFolders.OnSelectedItemsAsync(zipFileRepository, selectedItems);

					if (extractedFiles.Any() && chooseZipFolders.FilesExtractedAction is not null)
					{
						await chooseZipFolders.FilesExtractedAction(extractedFiles);
					}
				}

				// Reached both after a Cancel and after an OK that had a selection.
				chooseZipFolders.ClosedAction?.Invoke(context);
			});

			browser.OnDialogClosed(() =>
			{
				// Deletes temp files created for previews, but not extracted files, because those
				// were registered with skipDeleteDuringDispose set to true.
				disposeStack.Dispose();
			});

			// Only the first archive's file name is passed; Browser resolves it through the zip
			// repository. First throws on an empty collection, so zipFiles must hold at least one
			// entry.
			await browser.ShowAsync(Path.GetFileName(zipFiles.First()), Strings.string_Title_SelectFilesOrFolders);

			// Returns once the dialog is shown, not when it closes.
			return chooseZipFolders;
		}

		public ZipBrowser OnClosed(Action<BrowseViewModel> closedAction)
		{
			ClosedAction = closedAction;
			return this;
		}

		public ZipBrowser OnFilesExtracted(Func<FileDetailsModel[], Task> filesExtractedAction)
		{
			FilesExtractedAction = filesExtractedAction;
			return this;
		}
		#endregion

		#region Private Methods
		private async Task<FileDetailsModel[]> OnSelectedItemsAsync(IFileRepository zipFileRepository, IEnumerable<FileDetailsModel> selectedItems)
		{
			// Not in a background operation - so a simple Wait is sufficient
			IDialog dialog = PleaseWaitViewModel.Show(Dialogs, Strings.string_Extracting, isIndeterminate: true, blockClose: false);

			try
			{
				// Convert the zip file directory selection to a file selection
				ICollection<FileDetailsModel> selectedItemsFiles = await zipFileRepository.GetFilesFromSelectionAsync(selectedItems);

				List<FileDetailsModel> extractedFiles = [];

				// Files are extracted one at a time in the order the selection lookup returns
				// them; one failed copy does not stop the rest.
				foreach (FileDetailsModel file in selectedItemsFiles)
				{
					// Throw away selected file information, we need location in new repository
					await ExtractFileAsync(zipFileRepository, file.Name, extractedFiles);
				}

				return extractedFiles.ToArray();
			}
			finally
			{
				// Closed also when the selection lookup or an extraction throws.
				dialog.Close();
			}
		}

		private async Task ExtractFileAsync(IFileRepository zipFileRepository, string fileName, IList<FileDetailsModel> extractedFiles)
		{
			// The temp file is registered on the dispose stack but kept when it is disposed, since
			// the extracted files are handed on. The Result is not checked before Value is read.
			Result<TemporaryFile> temporaryFile = TemporaryFile.GenerateUniqueFileName(DisposeStack, TempDirectory, fileName, skipDeleteDuringDispose: true);

			Result<FileDetailsModel> result = await zipFileRepository.CopyFileAsync(fileName, temporaryFile.Value.FileName);

			if (result.Succeeded)
			{
				extractedFiles.Add(result.Value);
			}
			else
			{
				// The failure is reported to the user with the file name and the repository's
				// message, and the file is left out of the result.
				GlobalShortcut.LocalUserMessages.PostInformationalWithConfirmation((Participants.Me, nameof(Strings.string_Title_LogViewer), nameof(Strings.string_CanNotExtractFile)), fileName, Environment.NewLine, result.Message);
			}
		}
		#endregion
	}
}
