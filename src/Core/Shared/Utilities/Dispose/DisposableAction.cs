/*
 * Runs an optional do action at construction and the undo action once, when the object is
 * explicitly disposed. The object can register on a dispose stack, so the undo runs when that
 * stack is disposed.
 */
using System;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.Dispose {
	public class DisposableAction : DisposableObjectBase {
		private Action UndoAction { get; }

		public DisposableAction(IDisposeStack disposeStack, Action doAction, Action undoAction) : base(disposeStack) {
			UndoAction = undoAction;
			// The base constructor has already pushed this object onto the stack before doAction
			// runs.
			doAction();
		}

		public DisposableAction(Action doAction, Action undoAction) {
			UndoAction = undoAction;
			doAction();
		}

		public DisposableAction(IDisposeStack disposeStack, Action undoAction) : base(disposeStack) {
			UndoAction = undoAction;
		}

		public DisposableAction(Action undoAction) {
			UndoAction = undoAction;
		}

		protected override void Dispose(bool disposing) {
			if (IsDisposed)
				return;
			// The undo runs only on explicit disposal, not from the finalizer, which passes false.
			if (disposing)
				UndoAction();
			base.Dispose(disposing);
		}
	}
}
