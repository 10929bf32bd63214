using System;
using System.Collections;
using System.Collections.Generic;

namespace MeldeTia.Collections
{
	/// <summary>
	/// A growable array that hands out references to its slots. Asking for a slot past the end
	/// lengthens the array to reach it (the new slots hold default values); the buffer then grows
	/// by growthNumerator/growthDenominator of its size, and at least to the slot asked for.
	/// </summary>
	public class CompactArray<T> : IEnumerable<T>
	{
		T[] _Items;
		int _Length;
		readonly int _GrowthNumerator;
		readonly int _GrowthDenominator;

		public CompactArray(int initialCapacity, int growthNumerator, int growthDenominator)
		{
			if (growthDenominator <= 0 || growthNumerator <= growthDenominator)
				throw new ArgumentException("The growth factor must be greater than 1");
			_Items = new T[Math.Max(initialCapacity, 1)];
			_GrowthNumerator = growthNumerator;
			_GrowthDenominator = growthDenominator;
		}

		/// <summary>
		/// The number of slots in use (the highest slot provided or added, plus one).
		/// </summary>
		public int Length => _Length;

		public T this[int index]
		{
			get
			{
				CheckIndex(index);
				return _Items[index];
			}
			set
			{
				CheckIndex(index);
				_Items[index] = value;
			}
		}

		public void Add(T item)
		{
			ProvideSlot(_Length) = item;
		}

		public ref T ProvideSlot(int index)
		{
			if (index < 0)
				throw new ArgumentOutOfRangeException(nameof(index));
			if (index >= _Length)
			{
				EnsureCapacity(index + 1);
				_Length = index + 1;
			}
			return ref _Items[index];
		}

		/// <summary>
		/// Returns the slot's value, or the default value for a slot past the end.
		/// </summary>
		public T TryGet(int index)
		{
			if (index < 0 || index >= _Length)
				return default(T);
			return _Items[index];
		}

		/// <summary>
		/// The buffer itself (not a copy); it may be longer than Length.
		/// </summary>
		public T[] GetUnderlyingBuffer() => _Items;

		void CheckIndex(int index)
		{
			if (index < 0 || index >= _Length)
				throw new IndexOutOfRangeException(string.Format("Index {0} is outside the array (0..{1})", index, _Length));
		}

		void EnsureCapacity(int required)
		{
			if (required <= _Items.Length)
				return;
			long capacity = _Items.Length;
			while (capacity < required)
				capacity = Math.Max(capacity + 1, capacity * _GrowthNumerator / _GrowthDenominator);
			Array.Resize(ref _Items, (int)Math.Min(capacity, int.MaxValue));
		}

		public IEnumerator<T> GetEnumerator()
		{
			for (int i = 0; i < _Length; i++)
				yield return _Items[i];
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
