using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Null-tolerant helpers for collections, dictionaries and strings.
	/// </summary>
	public static class DataExtensions
	{
		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
				action(item);
		}

		public static IEnumerable<T> EnsureNotNull<T>(this IEnumerable<T> items)
		{
			return items ?? Enumerable.Empty<T>();
		}

		public static T[] EnsureNotNull<T>(this T[] items)
		{
			return items ?? new T[0];
		}

		public static IEnumerable EnsureNotNull(this IEnumerable items)
		{
			return items ?? new object[0];
		}

		public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
		{
			if (items == null)
				return true;
			if (items is ICollection<T> collection)
				return collection.Count == 0;
			return !items.Any();
		}

		public static bool IsNullOrEmpty(this string text)
		{
			return string.IsNullOrEmpty(text);
		}

		public static bool ContainsInsensitive(this string text, string part)
		{
			return text != null && text.IndexOf(part, StringComparison.InvariantCultureIgnoreCase) >= 0;
		}

		public static bool EqualsInsensitive(this string text, string other)
		{
			return string.Equals(text, other, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// The count with the noun, plural unless the count is 1 ("1 package", "3 packages").
		/// </summary>
		public static string Pluralize(this int count, string noun)
		{
			return count + " " + (count == 1 ? noun : noun + "s");
		}

		/// <summary>
		/// The text holds something besides white space.
		/// </summary>
		public static bool IsNonTrivial(this string text)
		{
			return !string.IsNullOrWhiteSpace(text);
		}

		public static TResult[] ArraySelect<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
		{
			if (items == null)
				return new TResult[0];
			return items.Select(selector).ToArray();
		}

		public static T[] ArrayWhere<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			if (items == null)
				return new T[0];
			return items.Where(predicate).ToArray();
		}

		public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class
		{
			return items.EnsureNotNull().Where(x => x != null);
		}

		public static T[] WhereNotNullArray<T>(this IEnumerable<T> items) where T : class
		{
			return items.WhereNotNull().ToArray();
		}

		//Not an extension method, so that it does not clash with Enumerable.ToHashSet
		public static HashSet<T> ToHashSet<T>(IEnumerable<T> items, IEqualityComparer<T> comparer = null)
		{
			return new HashSet<T>(items.EnsureNotNull(), comparer ?? EqualityComparer<T>.Default);
		}

		public static HashSet<T> ToHashSet2<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer = null)
		{
			return ToHashSet(items, comparer);
		}

		//A later item with the same key replaces an earlier one instead of throwing
		public static Dictionary<TKey, T> ToOverridingDictionary<TKey, T>(this IEnumerable<T> items, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer = null)
		{
			return ToOverridingDictionary(items, keySelector, x => x, comparer);
		}

		public static Dictionary<TKey, TValue> ToOverridingDictionary<TKey, TValue, T>(this IEnumerable<T> items, Func<T, TKey> keySelector, Func<T, TValue> valueSelector, IEqualityComparer<TKey> comparer = null)
		{
			Dictionary<TKey, TValue> result = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
			foreach (T item in items.EnsureNotNull())
				result[keySelector(item)] = valueSelector(item);
			return result;
		}

		//Returns the element at index, or the default value when the list is null or the index is out of range
		public static T TryGet<T>(this IList<T> items, int index)
		{
			if (items == null || index < 0 || index >= items.Count)
				return default(T);
			return items[index];
		}

		public static TValue? TryGet2<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : struct
		{
			TValue value;
			if (dictionary != null && key != null && dictionary.TryGetValue(key, out value))
				return value;
			return null;
		}

		//Returns the element at index, or null when the list is null or the index is out of range
		public static T? TryGet2<T>(this IList<T> items, int index) where T : struct
		{
			if (items == null || index < 0 || index >= items.Count)
				return null;
			return items[index];
		}

		/// <summary>
		/// Sets the element at index; does nothing when the list is null or the index is out of range.
		/// </summary>
		public static void TrySet<T>(this IList<T> items, int index, T value)
		{
			if (items != null && index >= 0 && index < items.Count)
				items[index] = value;
		}

		/// <summary>
		/// In a list sorted by key, the index of the last element whose key is not above the given
		/// one (compare gives the element's order against the key); -1 when every element is above it.
		/// </summary>
		public static int BinarySearchForLowerBound<T, TKey>(this IList<T> items, TKey key, Func<T, TKey, int> compare)
		{
			int low = 0, high = (items?.Count ?? 0) - 1, result = -1;
			while (low <= high)
			{
				int middle = low + (high - low) / 2;
				if (compare(items[middle], key) <= 0)
				{
					result = middle;
					low = middle + 1;
				}
				else
					high = middle - 1;
			}
			return result;
		}

		public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
		{
			TValue value;
			if (dictionary != null && key != null && dictionary.TryGetValue(key, out value))
				return value;
			return defaultValue;
		}

		/// <summary>
		/// The entries of the dictionary that the other one does not hold with the same value (a
		/// copy; {A=1, B=5} minus {B=2, C=3} gives {A=1, B=5}, minus {B=5} gives {A=1}).
		/// </summary>
		public static Dictionary<TKey, TValue> Subtract<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IDictionary<TKey, TValue> other)
		{
			var result = new Dictionary<TKey, TValue>();
			foreach (var kv in dictionary)
				if (!(other != null && other.TryGetValue(kv.Key, out var value) && EqualityComparer<TValue>.Default.Equals(value, kv.Value)))
					result[kv.Key] = kv.Value;
			return result;
		}

		public static TValue GetOrInsert<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> factory)
		{
			TValue value;
			if (!dictionary.TryGetValue(key, out value))
				dictionary[key] = value = factory(key);
			return value;
		}

		public static TValue GetOrInsertNew<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
		{
			return dictionary.GetOrInsert(key, k => new TValue());
		}

		public static string NullIfEmpty(this string text)
		{
			return string.IsNullOrEmpty(text) ? null : text;
		}

		public static T[] NullIfEmpty<T>(this T[] items)
		{
			return items == null || items.Length == 0 ? null : items;
		}

		public static T NullIfEquals<T>(this T value, T other) where T : class
		{
			return Equals(value, other) ? null : value;
		}

		public static string ReplaceIfNullOrEmpty(this string text, string replacement)
		{
			return string.IsNullOrEmpty(text) ? replacement : text;
		}

		public static string[] SplitRemovingEmpty(this string text, params char[] separators)
		{
			if (text == null)
				return new string[0];
			return text.Split(separators, StringSplitOptions.RemoveEmptyEntries);
		}

		//Copies up to count elements from start; a range past the end is cut at the end
		public static T[] Slice<T>(this IList<T> items, int start, int count = int.MaxValue)
		{
			if (items == null || start >= items.Count)
				return new T[0];
			int length = (int)Math.Min((long)count, items.Count - start);
			T[] result = new T[length];
			for (int i = 0; i < length; i++)
				result[i] = items[start + i];
			return result;
		}

		public static IEnumerable<T> AppendSlow<T>(this IEnumerable<T> items, T item)
		{
			return items.EnsureNotNull().Concat(new[] { item });
		}

		public static IEnumerable<T> PrependSlow<T>(this IEnumerable<T> items, T item)
		{
			return new[] { item }.Concat(items.EnsureNotNull());
		}

		public static IEnumerable<string> ExceptNullOrEmpty(this IEnumerable<string> items)
		{
			return items.EnsureNotNull().Where(x => !string.IsNullOrEmpty(x));
		}

		//Returns the index of the first item that matches, or null when none does
		public static int? IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
		{
			int index = 0;
			foreach (T item in items.EnsureNotNull())
			{
				if (predicate(item))
					return index;
				index++;
			}
			return null;
		}

		//The largest of the selected values, or null when there are no items
		public static int? MaxOrDefault<T>(this IEnumerable<T> items, Func<T, int> selector)
		{
			int? result = null;
			foreach (T item in items.EnsureNotNull())
			{
				int value = selector(item);
				if (result == null || value > result.Value)
					result = value;
			}
			return result;
		}

		//The first item with the largest key, or the default value when there are no items
		public static T MaxOrDefaultBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector) where TKey : IComparable<TKey>
		{
			T result = default(T);
			TKey best = default(TKey);
			bool found = false;
			foreach (T item in items.EnsureNotNull())
			{
				TKey key = keySelector(item);
				if (!found || key.CompareTo(best) > 0)
				{
					result = item;
					best = key;
					found = true;
				}
			}
			return result;
		}
	}
}
