// A stand-in for the Unity engine, written from this project's calls: NativeArray.
using System;

namespace Unity.Collections
{
	public enum Allocator
	{
		Temp,
		TempJob,
		Persistent,
	}

	/// <summary>
	/// A fixed-length array held by reference: copies of the struct (such as a job copied into
	/// Run or Schedule) share the same storage, so what a job writes the caller reads.
	/// </summary>
	public struct NativeArray<T> : IDisposable where T : struct
	{
		T[] _items;

		/// <summary>A new array holding a copy of the given elements.</summary>
		public NativeArray(T[] array, Allocator allocator)
		{
			_items = (T[])array.Clone();
		}

		/// <summary>A new array of length default elements.</summary>
		public NativeArray(int length, Allocator allocator)
		{
			_items = new T[length];
		}

		public int Length => _items.Length;

		public T this[int index]
		{
			get => _items[index];
			set => _items[index] = value;
		}

		public T[] ToArray() => (T[])_items.Clone();

		public void Dispose()
		{
			_items = null;
		}
	}
}
