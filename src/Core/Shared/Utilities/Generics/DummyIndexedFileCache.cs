/*
 * An IIndexedCache that stores nothing: Add always returns IndexedItem.Empty, Get always returns
 * null and Clear does nothing.
 */
using Core.Shared.Interfaces.Generics;
using Core.Shared.Utilities.FileAndDisk;

namespace Core.Shared.Utilities.Generics
{
	public sealed class DummyIndexedFileCache : IIndexedCache
	{
		public IndexedItem Add(byte[] item)
		{
			return IndexedItem.Empty;
		}

		public byte[] Get(IndexedItem indexedItem)
		{
			return null;
		}

		public void Clear()
		{
		}
	}
}
