/*
 * Ties a file path to a dispose stack, so the file is deleted on explicit disposal, with errors
 * ignored, unless SkipDeleteDuringDispose is set. CreateFixedSizeTemporaryFile creates or
 * truncates the file and sets its length. On error it returns a failed Result carrying the
 * exception message. GenerateUniqueFileName only builds a path and creates nothing on disk.
 */
using System;
using System.IO;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Utilities.DateTimeZone;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.FileAndDisk {
	public sealed class TemporaryFile : DisposableObjectBase {
		public string FileName { get; }

		public bool SkipDeleteDuringDispose { get; }

		public static Result<TemporaryFile> CreateFixedSizeTemporaryFile(IDisposeStack disposeStack, string fileName, long fileSize, bool skipDeleteDuringDispose = false) {
			// The instance is on the stack even when creation fails, so disposal will still try to
			// delete that path.
			return new TemporaryFile(disposeStack, fileName, skipDeleteDuringDispose).CreateFile(fileSize);
		}

		public static Result<TemporaryFile> GenerateUniqueFileName(IDisposeStack disposeStack, string path, string fileName, bool skipDeleteDuringDispose = false) {
			// UTC ticks are inserted before the extension, which keeps its dot; for example
			// "report.csv" in path p becomes p\report_<ticks>.csv. Uniqueness rests on no two
			// calls reading the same tick value.
			var uniqueName = string.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(fileName), HighResolutionDateTime.NowInUTC.Ticks, Path.GetExtension(fileName));
			return Result.OK(new TemporaryFile(disposeStack, Path.Combine(path, uniqueName), skipDeleteDuringDispose));
		}

		public TemporaryFile(IDisposeStack disposeStack, string fileName, bool skipDeleteDuringDispose) : base(disposeStack) {
			FileName = fileName;
			SkipDeleteDuringDispose = skipDeleteDuringDispose;
		}

		protected override void Dispose(bool disposing) {
			if (IsDisposed)
				return;
			if (disposing && !SkipDeleteDuringDispose)
				IOUtils.DeleteFile(FileName, false);
			base.Dispose(disposing);
		}

		private Result<TemporaryFile> CreateFile(long fileSize) {
			try {
				// FileMode.Create overwrites any existing file, and SetLength grows it to fileSize
				// without writing data.
				using (var stream = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None)) {
					stream.SetLength(fileSize);
				}
				return Result.OK(this);
			}
			catch (Exception ex) {
				return (Result<TemporaryFile>)Result.Failed(ex.Message);
			}
		}
	}
}
