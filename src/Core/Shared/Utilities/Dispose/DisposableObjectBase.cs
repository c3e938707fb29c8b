/*
 * Bridges Dispose to the Dispose(bool) pattern: explicit disposal reaches Dispose(true) through
 * ExecuteDispose, and the finalizer calls Dispose(false) for objects that were never disposed.
 */
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.Dispose {
	public class DisposableObjectBase : DisposableExObjectBase {
		protected DisposableObjectBase() {
		}

		protected DisposableObjectBase(IDisposeStack disposeStack) : base(disposeStack) {
		}

		~DisposableObjectBase() {
			Dispose(false);
		}

		protected override void ExecuteDispose() {
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing) {
		}
	}
}
