/*
 * A single shared IDisposeStack that accepts pushes without keeping anything, so pushed items and
 * cleanup actions never run through it. Any request to dispose throws InvalidOperationException.
 */
using System;
using Core.Shared.Interfaces.Dispose;

namespace Core.Shared.Utilities.Dispose {
	public sealed class DummyDisposeStack : IDisposeStack {
		private DummyDisposeStack() {
		}

		T IDisposeStack.Push<T>(T disposable) {
			return disposable;
		}

		T IDisposeStack.Push<T>(T disposable, Action<T> actionOnDispose) {
			return disposable;
		}

		void IDisposeStack.DisposeItem(IDisposable disposable) {
			throw new InvalidOperationException();
		}

		void IDisposeStack.DisposeAll() {
			throw new InvalidOperationException();
		}

		public static IDisposeStack Instance { get; } = new DummyDisposeStack();
	}
}
