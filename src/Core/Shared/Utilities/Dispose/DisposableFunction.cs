/*
 * Like DisposableAction, but the do function's result is kept and handed to the undo action on
 * explicit disposal. An example is a value acquired at construction and released by passing that
 * same value back.
 */
using System;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.Dispose {
	public class DisposableFunction<TResult> : DisposableObjectBase {
		private Action<TResult> UndoAction { get; }

		private TResult DoResult { get; }

		public DisposableFunction(IDisposeStack disposeStack, Func<TResult> doFunction, Action<TResult> undoAction) : base(disposeStack) {
			UndoAction = undoAction;
			DoResult = doFunction();
		}

		public DisposableFunction(Func<TResult> doFunction, Action<TResult> undoAction) {
			UndoAction = undoAction;
			DoResult = doFunction();
		}

		protected override void Dispose(bool disposing) {
			if (IsDisposed)
				return;
			// The stored DoResult is reused here, so the do function never runs a second time.
			if (disposing)
				UndoAction(DoResult);
			base.Dispose(disposing);
		}
	}
}
