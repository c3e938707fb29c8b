/*
 * Collects disposables and disposes them in the reverse order of pushing. All of them go at once
 * through DisposeAll or when the stack itself is disposed, and a single one goes through
 * DisposeItem. The list is locked only while it is copied or changed, so each item's Dispose runs
 * outside the lock.
 */
using System;
using System.Collections.Generic;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.Dispose {
	public sealed class DisposeStack : DisposableObjectBase, IDisposeStack {
		public IDisposeStack DisposeStackItf => this;

		private List<IDisposable> Disposables { get; } = new List<IDisposable>();

		protected override void Dispose(bool disposing) {
			if (IsDisposed)
				return;
			if (disposing)
				InternalDispose();
			base.Dispose(disposing);
		}

		private void InternalDispose() {
			// The list is copied and cleared under the lock, so a second DisposeAll finds nothing
			// and these paths dispose each pushed item only once.
			var items = new List<IDisposable>();
			lock (Disposables) {
				items.AddRange(Disposables);
				Disposables.Clear();
			}
			// The last item pushed is disposed first. In ZipFile, for example, the file stream
			// pushed before the archive that wraps it is closed after the archive.
			items.Reverse();
			foreach (var item in items)
				Dispose(item);
		}

		private void Dispose(IDisposable disposable) {
			disposable.Dispose();
		}

		private T Push<T>(T disposable) where T : class, IDisposable {
			if (disposable == null)
				throw new InvalidOperationException("Your are Pushing a null reference");
			// Pushing the stack onto itself would make its own disposal recurse into itself.
			if (ReferenceEquals(this, disposable))
				throw new InvalidOperationException("You are Pushing the DisposeStack");
			lock (Disposables) {
				Disposables.Add(disposable);
			}
			return disposable;
		}

		/// <summary>
		/// Wraps the cleanup in a DisposableAction with no do action, so actionOnDispose(instance)
		/// runs when the stack is disposed. The instance itself, not the wrapper, is returned.
		/// </summary>
		private T Push<T>(T instance, Action<T> actionOnDispose) {
			Push(new DisposableAction(() => actionOnDispose(instance)));
			return instance;
		}

		/// <summary>
		/// The item is disposed even if it was never pushed and Remove finds nothing.
		/// </summary>
		private void DisposeAndRemove(IDisposable disposable) {
			if (disposable == null)
				return;
			lock (Disposables) {
				Disposables.Remove(disposable);
			}
			Dispose(disposable);
		}

		T IDisposeStack.Push<T>(T disposable) {
			return Push(disposable);
		}

		T IDisposeStack.Push<T>(T instance, Action<T> actionOnDispose) {
			return Push(instance, actionOnDispose);
		}

		void IDisposeStack.DisposeItem(IDisposable disposable) {
			DisposeAndRemove(disposable);
		}

		void IDisposeStack.DisposeAll() {
			InternalDispose();
		}
	}
}
