/*
 * Holds a file system watcher together with the subscriptions attached to it, and releases both
 * together, subscriptions first.
 */
using System;
using System.IO;

namespace Core.Shared.Utilities.FileAndDisk
{
	public sealed class FileSystemWatcherDetails
	{
		public FileSystemWatcher FileSystemWatcher { get; set; }
		public IDisposable Subscriptions { get; set; }

		public void Dispose()
		{
			Subscriptions.TryDispose();
			FileSystemWatcher.TryDispose();
		}
	}
}
