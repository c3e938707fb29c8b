/*
 * Previews entries inside zip archives by extracting each entry to a unique temporary file and
 * passing that file's path to a wrapped preview provider. Extraction checks that the entry exists,
 * reserves a temp name on the dispose stack and copies the entry there; a failure at any step
 * comes back as a failed Result with a message. The temp file is disposed once the inner preview
 * finishes, and CancelPreview forwards the name it is given to the inner provider unchanged.
 */
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Translations;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using System;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Browse
{
    public class ZipFilePreviewProvider : DisposableObjectBase, IPreviewProvider
    {
        public ZipFilePreviewProvider(IDisposeStack disposeStack, IPreviewProvider previewProvider, IFileRepository zipFileRepository, string tempFolder)
            : base(disposeStack)
        {
            PreviewProvider = previewProvider;
            ZipFileRepository = zipFileRepository;
            TempFolder = tempFolder;
        }

        #region Properties
        private IPreviewProvider PreviewProvider { get; }

        private IFileRepository ZipFileRepository { get; }

        private string TempFolder { get; }
        #endregion

        /// <summary>
        /// Always true, whatever the wrapped provider supports.
        /// </summary>
        public bool SupportsPreview => true;

        private async Task<Result<PreviewModel>> GetPreviewForAsync(string fileName, Func<bool> cancel)
        {
            Result<TemporaryFile> extractResult = await ExtractFileAsync(fileName);

            if (!extractResult.Succeeded)
            {
                // The extraction message, such as a missing entry or a failed copy, is placed
                // inside the cannot-create-preview text.
                return Result.Failed(Strings.string_CannotCreatePreview.FormatInvariant(extractResult.Message));
            }

            // Disposes the temporary file right after the awaited inner preview returns, instead
            // of waiting for the dispose stack.
            using (extractResult.Value)
            {
                return await PreviewProvider.GetPreviewForAsync(extractResult.Value.FileName, cancel);
            }
        }

        Task<Result<PreviewModel>> IPreviewProvider.GetPreviewForAsync(string fileName, Func<bool> cancel)
        {
            return GetPreviewForAsync(fileName, cancel);
        }

        void IPreviewProvider.CancelPreview(string fileName)
        {
            PreviewProvider.CancelPreview(fileName);
        }

        private async Task<Result<TemporaryFile>> ExtractFileAsync(string fileName)
        {
            if (!await ZipFileRepository.FileExistsAsync(fileName))
            {
                return Result.Failed(Strings.string_FileNotExist.FormatInvariant(fileName));
            }

            // Unlike extraction in ZipBrowser, the file is deleted when the dispose stack is
            // disposed; CopyFileAsync creates it.
            Result<TemporaryFile> temporaryFileResult = TemporaryFile.GenerateUniqueFileName(DisposeStack, TempFolder, fileName, skipDeleteDuringDispose: false);

            if (!temporaryFileResult.Succeeded)
            {
                return temporaryFileResult;
            }

            Result<FileDetailsModel> copyResult = await ZipFileRepository.CopyFileAsync(fileName, temporaryFileResult.Value.FileName);

            // On a failed copy the reserved name stays on the dispose stack, and only the copy
            // message is returned.
            return copyResult.Succeeded ? temporaryFileResult : Result.Failed(copyResult.Message);
        }
    }
}
