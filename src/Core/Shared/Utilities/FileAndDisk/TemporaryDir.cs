/*
 * Ties a directory's lifetime to a dispose stack: on explicit disposal the directory is deleted
 * with all its contents, and errors are ignored. Create makes the directory and reports success,
 * and the object stays on the stack either way, so a directory that already existed is also
 * deleted on disposal.
 */
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Dispose;

namespace Core.Shared.Utilities.FileAndDisk {
	public sealed class TemporaryDir : DisposableObjectBase {
		public string Directory { get; }

		public static bool Create(IDisposeStack disposeStack, string directoryName) {
			return new TemporaryDir(disposeStack, directoryName).CreateDir();
		}

		public TemporaryDir(IDisposeStack disposeStack, string directory) : base(disposeStack) {
			Directory = directory;
		}

		protected override void Dispose(bool disposing) {
			if (IsDisposed)
				return;
			if (disposing)
				IOUtils.DeleteDirectoryRecursive(Directory, false);
			base.Dispose(disposing);
		}

		private bool CreateDir() {
			try {
				IOUtils.CreateDirectory(Directory, true);
				return true;
			}
			catch {
				return false;
			}
		}
	}
}
