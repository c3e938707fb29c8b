/*
 * A shared IDisposable whose Dispose does nothing.
 */
using System;

namespace Core.Shared.Utilities.Dispose {
	public sealed class DummyDisposable : IDisposable {
		public void Dispose() {
		}

		public static IDisposable Instance { get; } = new DummyDisposable();
	}
}
