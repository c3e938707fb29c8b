/*
 * Base class for objects disposed once through Dispose. Dispose runs the subclass's ExecuteDispose
 * and then disposes a lazily created inner DisposeStack that holds the object's own resources.
 * When a stack is passed to the constructor, the object pushes itself onto it.
 */
using System;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.Dispose {
	public abstract class DisposableExObjectBase : Empty, IDisposableEx, IDisposable {
		protected abstract void ExecuteDispose();

		protected DisposeStack DisposeStackInstance { get; private set; }

		protected IDisposeStack DisposeStack => DisposeStackInstance ?? (DisposeStackInstance = new DisposeStack());

		protected bool IsDisposed { get; private set; }

		protected DisposableExObjectBase() {
		}

		protected DisposableExObjectBase(IDisposeStack disposeStack) : this() {
			if (disposeStack == null)
				throw new ArgumentNullException(nameof(disposeStack));
			disposeStack.Push(this);
		}

		public void Dispose() {
			if (IsDisposed)
				return;
			// An object reporting IsEmpty skips all cleanup but is still marked disposed.
			if (!IsEmpty) {
				ExecuteDispose();
				// The inner resources are released after ExecuteDispose, so subclass cleanup can
				// still use them.
				DisposeStackInstance?.Dispose();
				DisposeStackInstance = null;
			}
			GC.SuppressFinalize(this);
			IsDisposed = true;
		}
	}
}
