/*
 * Writes a new zip archive: CreateNew creates or overwrites the file and holds it exclusively, and
 * AddFile returns a text writer into a new entry. The file stream, the archive and each entry's
 * stream and writer go onto the inner stack. Disposing the ZipFile therefore closes writers before
 * the archive and the archive before the file stream.
 */
using System.IO;
using System.IO.Compression;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.FileAndDisk {
	public sealed class ZipFile : DisposableObjectBase {
		private ZipArchive ZipArchive { get; }

		public static ZipFile CreateNew(IDisposeStack disposeStack, string fileName) {
			return new ZipFile(disposeStack, new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None));
		}

		private ZipFile(IDisposeStack disposeStack, Stream stream) : base(disposeStack) {
			ZipArchive = DisposeStack.Push(new ZipArchive(DisposeStack.Push(stream), ZipArchiveMode.Create));
		}

		public ZipFile() {
		}

		public StreamWriter AddFile(string fileName) {
			var entry = ZipArchive.CreateEntry(fileName);
			return DisposeStack.Push(new StreamWriter(DisposeStack.Push(entry.Open())));
		}
	}
}
