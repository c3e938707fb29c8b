/*
 * Lets the user pick a URL and downloads a file from one. DownloadFileAsync runs on the thread
 * pool. It sends the request and takes the target path from the arguments or from the response's
 * Content-Disposition header. It optionally asks before replacing an existing file, then hands the
 * response to the private overload, which copies the body to disk. The response is disposed when
 * the public method finishes, whatever the outcome, and the caller gets file details or
 * Empty<FileDetailsModel>.Instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Threading.Tasks;
using Core.Shared.Interfaces.MediaService.Models;
using Core.Shared.Interfaces.Progress;
using Core.Shared.Interfaces.UserMessageService;
using Core.Shared.Translations;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Global;
using Core.Shared.Utilities.Progress;

namespace Core.Shared.Utilities.Web
{
    public static class WebRequestUtils
    {
        const string ContentDisposition = "Content-Disposition";

        public static async Task<string> ChooseURLAsync(string title,
            System.Collections.Generic.IList<string> lastUsedURLs)
        {
            var urlInput = await GlobalShortcut.LocalUserMessages.RequestInputAsync((
                Participants.Me, title,
                Strings.string_Label_URL, lastUsedURLs.FirstOrDefault() ?? "http://",
                lastUsedURLs));

            return urlInput.Confirmed ? urlInput.InputValue : string.Empty;
        }

        /// <summary>
        /// A given targetFileName is used as the full path, and targetPath is then ignored. Without
        /// it, targetPath is required and the name comes from the server. A non-empty header is one
        /// "Name: value" line added to the request.
        /// </summary>
        public static Task<FileDetailsModel> DownloadFileAsync(string url,
            Action<ProgressDetails> reportProgress, Func<bool> cancel,
            string targetPath = null, string targetFileName = null,
            bool askToOverwriteTarget = false,
            string header = null)
        {
            return Task.Run(async () =>
            {
                var request = WebRequest.Create(url);
                if (!string.IsNullOrEmpty(header)) request.Headers.Add(header);

                // Fetched outside the try, so a failing request throws through the returned task
                // with nothing to dispose.
                var response = await request.GetResponseAsync();

                try
                {
                    if (string.IsNullOrEmpty(targetFileName))
                    {
                        if (!response.SupportsHeaders ||
                            response.Headers[ContentDisposition] == null)
                            throw new InvalidOperationException(Strings.string_URL_NoValidContent);

                        var contentDisposition =
                            new ContentDisposition(response.Headers[ContentDisposition]);

                        if (string.IsNullOrEmpty(targetPath))
                        {
                            throw new ArgumentException("You at least need to specify a targetPath");
                        }

                        // Path.GetFileName keeps only the last segment of the server's name, e.g.
                        // "dir/report.pdf" becomes "report.pdf", so the file lands directly in
                        // targetPath. Empty, "." and ".." names are refused.
                        var fileName = Path.GetFileName(contentDisposition.FileName);
                        if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                            throw new InvalidOperationException(Strings.string_URL_NoValidContent);

                        targetFileName = Path.Combine(targetPath, fileName);
                    }

                    // Without askToOverwriteTarget an existing file is simply replaced, because
                    // the copy opens it with FileMode.Create. The question passes resource names
                    // via nameof as ids, with targetFileName as the one argument.
                    if (askToOverwriteTarget && File.Exists(targetFileName))
                    {
                        var confirmation = await GlobalShortcut.LocalUserMessages.PostYesNoAsync(
                            (Participants.Me, nameof(Strings.string_Title_LogViewer),
                                nameof(Strings.string_FileAlreadyExists)),
                            targetFileName);

                        // Delete previously downloaded file
                        if (confirmation.IsConfirmed) IOUtils.DeleteFile(targetFileName, false);

                        // Delete declined, the existing file is kept
                        else return IOUtils.ToFileDetailsModel(targetFileName);
                    }

                    // A false result, from a missing body stream or cancellation, maps to the
                    // empty model.
                    return await DownloadFileAsync(response, targetFileName,
                               reportProgress, cancel)
                        ? IOUtils.ToFileDetailsModel(targetFileName)
                        : Empty<FileDetailsModel>.Instance;
                }
                finally
                {
                    response?.Dispose();
                }
            });
        }

        /// <summary>
        /// Reads and writes overlap through two 80 KB buffers: read into A and start writing A,
        /// then read into B while A is written, await A, write B, and so on. No buffer is refilled
        /// before its own write has ended.
        /// </summary>
        static async Task<bool> DownloadFileAsync(WebResponse response,
            string targetFileName,
            Action<ProgressDetails> reportProgress, Func<bool> cancel)
        {
            var progress = new ProgressModel(response.ContentLength, reportProgress);

            var streamWithFileBody = response.GetResponseStream();
            if (streamWithFileBody == null) return false;

            using (streamWithFileBody)
            {
                using (var fileStream = new FileStream(targetFileName, FileMode.Create,
                           FileAccess.Write, FileShare.None))
                {
                    var buffers = new[] {new byte[80 * 1024], new byte[80 * 1024]};
                    var bufferIndex = 0;
                    long totalRead = 0;

                    // First write task is empty
                    var writeTask = Task.CompletedTask;

                    while (true)
                    {
                        // Read into the current buffer
                        var read = await streamWithFileBody.ReadAsync(
                            buffers[bufferIndex], 0, 80 * 1024);

                        // 0 Means EOF, quit the loop
                        if (read <= 0) break;

                        // Check if we are canceled
                        if (cancel()) return false;

                        // Wait for the previous write to complete
                        await writeTask;

                        // Update progress with the bytes read so far
                        totalRead += read;
                        // Progress counts bytes read so far, not bytes confirmed on disk: after
                        // two full reads it reports 163840.
                        progress.Update(totalRead);

                        // Start write on the current buffer
                        writeTask = fileStream.WriteAsync(buffers[bufferIndex], 0, read);

                        // Read on the other buffer while the write operation ongoing
                        bufferIndex = (bufferIndex + 1) % 2;
                    }

                    // Wait for the last write to complete
                    await writeTask;
                }
            }

            return true;
        }
    }
}
