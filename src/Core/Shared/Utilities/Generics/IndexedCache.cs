/*
 * Gives each distinct value a stable integer index and looks values up by index or indexes up by
 * value, using two concurrent dictionaries kept in step. Lookups of known values take no lock.
 * Only new insertions and Clear take the Synchronization lock, so the two maps change together.
 * Default<T> separately works out a fallback value once per type: an empty array or collection
 * where one can be built, otherwise the language default.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Core.Shared.Interfaces.Generics;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Log;
using Core.Shared.Utilities.Process;

namespace Core.Shared.Utilities.Generics
{
	public sealed class IndexedCache<T> : IIndexedCache<T>
	{
		private string Title { get; }
		private int Index { get; set; }
		private object Synchronization { get; } = new object();
		private ConcurrentDictionary<int, T> IndexCache { get; } = new ConcurrentDictionary<int, T>();
		private ConcurrentDictionary<T, int> ValueCache { get; } = new ConcurrentDictionary<T, int>();
		private int Count => IndexCache.Count;

		public IndexedCache(string title)
		{
			Title = title;
		}

		private int Add(T value)
		{
			// This is the fast path without the lock; the check is repeated inside the lock
			// because another thread may add the same value between the two checks.
			if (ValueCache.TryGetValue(value, out var index))
			{
				return index;
			}

			lock (Synchronization)
			{
				if (ValueCache.Count == int.MaxValue)
				{
					throw new InvalidOperationException(Title + " cache is full");
				}

				if (ValueCache.TryGetValue(value, out index))
				{
					return index;
				}

				// Pre-increment makes the first index 1, so index 0 never maps to a value and
				// Get(0) yields default(T).
				index = ++Index;
				IndexCache.TryAdd(index, value);
				ValueCache.TryAdd(value, index);

				return index;
			}
		}

		private T Get(int index)
		{
			return IndexCache.TryGetValue(index, out T result) ? result : default(T);
		}

		private void Clear()
		{
			lock (Synchronization)
			{
				IndexCache.Clear();
				ValueCache.Clear();
				// Resetting the counter means indexes handed out before Clear are reused for new
				// values afterwards.
				Index = 0;
			}
		}

		int IIndexedCache<T>.Count => Count;
		int IIndexedCache<T>.Add(T item) => Add(item);
		T IIndexedCache<T>.Get(int index) => Get(index);
		void IIndexedCache<T>.Clear() => Clear();
	}

	public static class Default<T>
	{
		private static readonly T value;

		public static T Value
		{
			get { return value; }
		}

		/// <summary>
		/// Runs once per closed type T, and Value then returns the stored result; an exception
		/// thrown here surfaces as TypeInitializationException when Value is read.
		/// </summary>
		static Default()
		{
			Type type = typeof(T);

			// Never replace this 'if' with return Activator.CreateInstance<T>()
			// If T happens to be IEnumerable<int>, then Activator.CreateInstance will create empty List<int>, but the default for IEnumerable<int> should be null
			// See test IndexedCacheTests.ProvideDefaultValueForGenericCollection
			if (type.IsInterface)
			{
				value = default(T);

				return;
			}

			if (type.IsArray)
			{
				int rank = type.GetArrayRank();

				if (rank > 1)
				{
					// For rank 2, new int[2] gives the lengths {0, 0}, so for example int[,] gets
					// a 0 by 0 array.
					value = (T) (object) Array.CreateInstance(type.GetElementType(), new int[rank]);

					return;
				}

				value = (T) (object) Array.CreateInstance(type.GetElementType(), 0);

				return;
			}

			if (type == typeof(string))
			{
				value = default(T);

				return;
			}

			if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
			{
				// Only a type that an object[] can be assigned to, such as System.Array, takes
				// this branch.
				if (type.IsAssignableFrom(typeof(object[])))
				{
					value = (T) (object) Array.Empty<object>();

					return;
				}

				if (type.IsGenericType)
				{
					Type[] arguments = type.GetGenericArguments();

					if (arguments.Length == 1)
					{
						Type layer = arguments[0];
						Type array = layer.MakeArrayType();

						if (type.IsAssignableFrom(array))
						{
							value = (T) (object) Array.CreateInstance(layer, 0);

							return;
						}
					}

					// For example, List<int> gets a new empty list from its parameterless
					// constructor.
					if (type.GetConstructor(Type.EmptyTypes) != null)
					{
						value = (T) Activator.CreateInstance(type);

						return;
					}

					value = default(T);

					return;
				}

				// Non-generic collection classes such as ArrayList end up here.
				throw new NotImplementedException("No default value is implemented for type " + typeof(T).FullName);
			}

			value = default(T);
		}
	}
}
