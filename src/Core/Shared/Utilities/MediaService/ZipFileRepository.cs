/*
 * Reads zip archives for the archive repository base: it lists each entry of an archive with its
 * attributes, path, size and write time, and gives each entry an extraction callback. Extraction
 * copies the entry to a target file with the built-in zip reader, and when that reader rejects the
 * data it falls back to an external 7-Zip run; failures come back as failed results rather than
 * exceptions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Utilities.FileAndDisk;

#nullable enable

namespace Core.Shared.Utilities.MediaService
{
    public sealed class ZipFileRepository : ArchiveFileRepositoryBase<ZipArchiveEntry>
    {
        public ZipFileRepository(IDisposeStack disposeStack, IDispatcher dispatcher, IDispatcher dispatcherForNotifications, System.Collections.Generic.IEnumerable<string> fullFileNames)
            : base(disposeStack, dispatcher, dispatcherForNotifications, fullFileNames)
        {
        }

        static public string[] SupportedExtensions { get; } = {".zip"};

        protected override ArchiveEntry<ZipArchiveEntry>[] CreateArchiveEntries(string archiveFileName, Stream stream)
        {
            // The archive is pushed on the dispose stack rather than disposed here, because each
            // entry's Open in ExtractFile needs it to stay open.
            return DisposeStack
                .Push(new ZipArchive(stream, ZipArchiveMode.Read))
                .Entries
                .Select(x =>
                {
                    // ExternalAttributes is cast straight to file attributes, Length is the
                    // uncompressed size, and LastWriteTime.DateTime keeps the clock time without
                    // its offset.
                    var archiveEntry = new ArchiveEntry<ZipArchiveEntry>
                    {
                        Original = x,
                        FileAttributes = (FileAttributes) x.ExternalAttributes,
                        DirectoryName = GetDirectoryName(x.FullName),
                        FileName = x.FullName,
                        Size = (ulong) x.Length,
                        LastWriteTime = x.LastWriteTime.DateTime
                    };

                    // The callback captures the archive name so the fallback tool can reopen the
                    // archive by path.
                    archiveEntry.ExtractTo = targetFileName => ExtractFile(archiveFileName, archiveEntry, targetFileName);

                    return archiveEntry;
                })
                .ToArray();
        }

        private Result ExtractFile(string archiveFileName, ArchiveEntry<ZipArchiveEntry> archiveEntry, string targetFileName)
        {
            try
            {
                using var fileStream = archiveEntry.Original.Open();
                // FileMode.Create overwrites an existing target; both streams are disposed when
                // the try block exits, before any catch runs, so the fallback can write the same
                // file.
                using var targetStream = new FileStream(targetFileName, FileMode.Create, FileAccess.Write, FileShare.None);
                fileStream.CopyTo(targetStream);
                return Result.OK();
            }
            catch (InvalidDataException exception)
            {
                // de-compressing the zip's has issues in .Net for certain zip files.
                // Using 7zip as an external command line tool is the fallback.
                Log.WriteWarning($"Can not copy {archiveEntry.FileName} to {targetFileName} ({exception.Message}), trying external tool...");
                return DeCompressViaExternalTool(archiveFileName, archiveEntry.FileName, targetFileName);
            }
            catch (Exception exception)
            {
                Log.WriteWarning($"Can not copy {archiveEntry.FileName} to {targetFileName}.{Environment.NewLine}{exception}");
                return Result.Failed(exception.Message);
            }
        }

        private Result DeCompressViaExternalTool(string zipFileName, string sourceFileName, string targetFileName)
        {
            try
            {
                ZipUtils.ExtractFileVia7Zip(zipFileName, sourceFileName, targetFileName);
                return Result.OK();
            }
            catch (Exception exception)
            {
                Log.WriteWarning($"Can not copy {sourceFileName} to {targetFileName} via external tool.{Environment.NewLine}{exception}");
                return Result.Failed(exception.Message);
            }
        }
    }
}
