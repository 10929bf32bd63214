/*
 * Static helpers for sequences, arrays, dictionaries and sets. The lazy helpers use yield, so
 * their callbacks run only while the result is enumerated, and run again on each new enumeration.
 * The eager helpers copy into new arrays, lists or dictionaries. Many of them treat a null source
 * as empty. SelectWhereToArray builds on SelectWhereLazy and ToArrayCopy, FindOrInsertSorted
 * delegates to FindOrInsertSortedCore, and SyncCollection replays one ObservableCollection change
 * onto a parallel list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Text;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;

public static class ArrayComparer
{
	/// <summary>
	/// Walks a chain from root by repeatedly applying iterator until it returns null; a null root
	/// yields nothing. The iterator is called only as the consumer advances, so a chain that loops
	/// back on itself never ends unless the caller stops enumerating.
	/// </summary>
	public static IEnumerable<T> Iterate<T>(T root,Func<T,T> iterator)
		where T:class
	{
		var state = root; 

		while(state != null)
		{
			yield return state;

			state = iterator(state);
		}
	}

	/// <summary>
	/// True when the set holds every one of the items (compared with comparer, or with their own
	/// equality when it is null). A null set holds nothing.
	/// </summary>
	public static bool ContainsAllScreens<T>(T[] set, IEnumerable<T> items, IEqualityComparer<T> comparer)
	{
		if (set == null)
			return false;
		// Hashing the set makes each membership test cheap, and duplicates in set collapse. Empty
		// items makes All return true even for an empty set; only a null set short-circuits to
		// false.
		var known = new HashSet<T>(set, comparer ?? EqualityComparer<T>.Default);
		return items.All(known.Contains);
	}

	/// <summary>
	/// Scans in order for the first element whose runtime type is TResult; null elements never
	/// match `is`, and no match returns default(TResult).
	/// </summary>
	public static TResult FirstOfType<TResult>(this System.Collections.IEnumerable c)
	{
		foreach (var v in c)
			if (v is TResult)
				return (TResult)v;

		return default(TResult);
	}

	/// <summary>
	/// Concatenates the sources lazily in argument order, skipping null sources.
	/// </summary>
	public static IEnumerable<_Ty> ChainSequences<_Ty>(params IEnumerable<_Ty>[] vSources)
	{
		foreach (var vSource in vSources)
			if (vSource != null)
				foreach (var v in vSource)
					yield return v;
	}

	/// <summary>
	/// Yields only elements that are of _DestType at runtime, dropping nulls and mismatches.
	/// </summary>
	public static IEnumerable<_DestType> CastSequence<_DestType>(this System.Collections.IEnumerable  vSource)
	{
		foreach (var v in vSource)
			if (v is _DestType)
				yield return (_DestType)v;
	}

	/// <summary>
	/// Delegate shapes matching Func and Action, used by the helpers below.
	/// </summary>
	public delegate _DestType PredicateFunc<_SourceType,_DestType>(_SourceType v);
	public delegate void Callback<_ArgType>(_ArgType arg);
	public delegate _ReturnType Factory<_ReturnType>();

	/// <summary>
	/// A null source yields nothing rather than throwing.
	/// </summary>
	public static IEnumerable<_DestType> SelectLazy<_SourceType, _DestType>(this IEnumerable<_SourceType> cSource, PredicateFunc<_SourceType, _DestType> cConvert)
	{
		if (cSource == null)
			yield break;

		foreach (var v in cSource)
			yield return cConvert(v);
	}

	/// <summary>
	/// Unlike ToArrayCopy, a null input returns null, not an empty array; result[i] always comes
	/// from cValues[i].
	/// </summary>
	public static _DestType[] SelectToArray<_SourceType,_DestType>(this _SourceType[] cValues, PredicateFunc<_SourceType, _DestType> cConvert)
	{
		if (cValues == null)
			return null;

		_DestType[] results = new _DestType[cValues.Length];

		for (int i = 0; i < cValues.Length; i++)
			results[i] = cConvert(cValues[i]);

		return results;
	}

	/// <summary>
	/// Keeps the first element with a strictly greater weight, so ties go to the earliest: weights
	/// 3, 5, 5 return the second element. If no element passes the predicate or the source is
	/// empty, it returns default; an element weighing int.MinValue never beats the starting value.
	/// </summary>
	public static _SourceType MaxBy<_SourceType>(this IEnumerable<_SourceType> src, PredicateFunc<_SourceType, int> weightFunction, PredicateFunc<_SourceType, bool> predicate = null)
	{
		int maxWeight = int.MinValue;
		_SourceType maxWeightValue = default(_SourceType);

		foreach (var v in src)
		{
			if (predicate != null && !predicate(v))
				continue;

			int weight = weightFunction(v);

			if (weight > maxWeight)
			{
				maxWeight = weight;
				maxWeightValue = v;
			}
		}

		return maxWeightValue;
	}

	/// <summary>
	/// The predicate sees the source value, not the converted one; a null predicate keeps every
	/// element.
	/// </summary>
	public static IEnumerable<_DestType> SelectWhereLazy<_SourceType, _DestType>(this IEnumerable<_SourceType> cSource, PredicateFunc<_SourceType, _DestType> cConvert, PredicateFunc<_SourceType, bool> cPredicate)
	{
		if (cSource == null)
			yield break;

		foreach (var cValue in cSource)
			if (cPredicate == null || cPredicate(cValue))
				yield return cConvert(cValue);
	}

	/// <summary>
	/// Runs the lazy filter at once; a null source gives an empty array.
	/// </summary>
	public static _DestType[] SelectWhereToArray<_SourceType, _DestType>(this IEnumerable<_SourceType> cSource, PredicateFunc<_SourceType, _DestType> cConvert, PredicateFunc<_SourceType, bool> cPredicate = null)
	{
		return cSource.SelectWhereLazy(cConvert, cPredicate).ToArrayCopy();
	}

	/// <summary>
	/// Same as SelectWhereLazy but over a non-generic sequence, with both callbacks taking object.
	/// </summary>
	public static IEnumerable<_DestType> CastFilter<_DestType>(this System.Collections.IEnumerable cSource, PredicateFunc<object, _DestType> cConvert, PredicateFunc<object, bool> cPredicate = null)
	{
		if (cSource == null)
			yield break;

		foreach (var v in cSource)
			if (cPredicate == null || cPredicate(v))
				yield return cConvert(v);
	}

	/// <summary>
	/// A null source counts as zero matches.
	/// </summary>
	public static int CountWhere<_SourceType>(this IEnumerable<_SourceType> cSource, PredicateFunc<_SourceType, bool> cCallback)
	{
		if (cSource == null)
			return 0;

		int iCount = 0;

		foreach (var v in cSource)
			if (cCallback(v))
				iCount++;

		return iCount;
	}

	/// <summary>
	/// A null callback matches the first element; a null source or no match returns cDefault.
	/// </summary>
	public static _SrcType FirstOrDefaultWhere<_SrcType>(this IEnumerable<_SrcType> cSource, PredicateFunc<_SrcType,bool> cCallback, _SrcType cDefault = default(_SrcType))
	{
		if (cSource != null)
			foreach (var v in cSource)
			{
				if (cCallback == null || cCallback(v))
					return v;
			}

		return cDefault;
	}

	/// <summary>
	/// Returns -1 for a null array, a null callback or no match.
	/// </summary>
	public static int FindIndexInArray<_SrcType>(this _SrcType[] cSource, PredicateFunc<_SrcType, bool> cCallback)
	{
		if (cSource == null || cCallback == null)
			return -1;

		for (int i = 0; i < cSource.Length; i++)
			if (cCallback(cSource[i]))
				return i;

		return -1;
	}

	/// <summary>
	/// List counterpart of FindIndexInArray, with the same -1 cases.
	/// </summary>
	public static int FindIndexInList<_SrcType>(this List<_SrcType> cSource, PredicateFunc<_SrcType, bool> cCallback)
	{
		if (cSource == null || cCallback == null)
			return -1;

		for (int i = 0; i < cSource.Count; i++)
			if (cCallback(cSource[i]))
				return i;

		return -1;
	}

	/// <summary>
	/// A null target matches only null elements; otherwise c.Equals decides, so the target's Equals
	/// override is used rather than any comparer.
	/// </summary>
	public static bool ContainsValue<_Type>(this IEnumerable<_Type> cValues, _Type c)
	{
		if (c == null)
		{
			foreach (_Type i in cValues)
				if (i == null)
					return true;
		}
		else
		{
			foreach (_Type i in cValues)
				if (c.Equals(i))
					return true;
		}

		return false;
	}

	/// <summary>
	/// Always returns a new array, empty for a null source, so later changes to the source do not
	/// affect it.
	/// </summary>
	public static _Type[] ToArrayCopy<_Type>(this IEnumerable<_Type> cSource)
	{
		List<_Type> c = new List<_Type>();

		if (cSource != null)
			foreach (_Type v in cSource)
				c.Add(v);

		return c.ToArray();
	}

	public static List<_Type> ToListCopy<_Type>(this IEnumerable<_Type> cSource)
	{
		List<_Type> c = new List<_Type>();

		if (cSource != null)
			foreach (_Type v in cSource)
				c.Add(v);

		return c;
	}

	/// <summary>
	/// A null sequence is treated as empty, so null equals an empty sequence. Both are walked in
	/// lockstep; one ending first gives false. Two nulls at a position count as equal, and
	/// compareFunc is called only for non-null pairs.
	/// </summary>
	public static bool SequenceEquals<_Type>(this IEnumerable<_Type> src, IEnumerable<_Type> comp, Func<_Type, _Type, bool> compareFunc = null)
	{
		using(var q = src != null ? src.GetEnumerator() : null)
			using (var q2 = comp != null ? comp.GetEnumerator() : null)
			{
				while (true)
				{
					bool hasNext1 = q == null ? false : q.MoveNext();
					bool hasNext2 = q2 == null ? false : q2.MoveNext();

					if (!hasNext1 && !hasNext2)
						return true;

					if (hasNext1 != hasNext2)
						return false;

					// Reached only when both enumerators have an element, so neither is null here.
					var v1 = q.Current;
					var v2 = q2.Current;

					if (v1 == null || v2 == null)
					{
						if (v1 != null || v2 != null)
							return false;

						continue;
					}

					if (compareFunc != null)
					{
						if (!compareFunc(v1, v2))
							return false;
					}
					else
					{
						if (!v1.Equals(v2))
							return false;
					}
				}
			}
	}

	public static bool IsNullOrEmpty<Ty>(Ty[] p)
	{
		return p == null || p.Length == 0;
	}

	/// <summary>
	/// The separator goes in only once the builder holds text, so empty conversions at the start
	/// add no separator: "", "a", "b" give "a b".
	/// </summary>
	public static string JoinStrings<_SourceType>(this IEnumerable<_SourceType> cSource, PredicateFunc<_SourceType, string> cConverter, string cSep = " ")
	{
		StringBuilder cRet = new StringBuilder();

		foreach (var v in cSource)
		{
			if (cRet.Length != 0)
				cRet.Append(cSep);

			cRet.Append(cConverter(v));
		}

		return cRet.ToString();
	}

	/// <summary>
	/// Each key maps to cMatcher(key), or to default with no matcher; a repeated key overwrites its
	/// earlier value.
	/// </summary>
	public static System.Collections.Generic.Dictionary<_KeyType, _ValueType> ToDictionaryByKey<_KeyType, _ValueType>(this IEnumerable<_KeyType> cSource, PredicateFunc<_KeyType, _ValueType> cMatcher = null)
	{
		var cRet = new System.Collections.Generic.Dictionary<_KeyType,_ValueType>();

		if (cSource != null)
			foreach (_KeyType v in cSource)
			{
				if (cMatcher == null)
					cRet[v] = default(_ValueType);
				else
					cRet[v] = cMatcher(v);
			}

		return cRet;
	}

	/// <summary>
	/// Later pairs with the same key overwrite earlier ones.
	/// </summary>
	public static System.Collections.Generic.Dictionary<_KeyType, _ValueType> ToDictionaryFromPairs<_KeyType, _ValueType,_InputType>(this IEnumerable<_InputType> cSource, PredicateFunc<_InputType, KeyValuePair<_KeyType,_ValueType>> cMatcher = null)
	{
		var cRet = new System.Collections.Generic.Dictionary<_KeyType, _ValueType>();

		if (cSource != null)
			foreach (_InputType v in cSource)
			{
				var c = cMatcher(v);
				cRet[c.Key] = c.Value;
			}

		return cRet;
	}

	public static Dictionary<string, _ValueType> ToStringDictionary<_ValueType>(this IEnumerable<string> cSource, bool cCaseSensitive, PredicateFunc<string, _ValueType> cMatcher = null)
	{
		// When case-insensitive, "Foo" and "foo" share one entry, which keeps the value written
		// last.
		var cRet = new Dictionary<string, _ValueType>(cCaseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase);

		if (cSource != null)
			foreach (var v in cSource)
			{
				if (cMatcher == null)
					cRet[v] = default(_ValueType);
				else
					cRet[v] = cMatcher(v);
			}

		return cRet;
	}

	/// <summary>
	/// Keeps the first occurrence of each value in source order, lazily; the dictionary serves only
	/// as a seen-set.
	/// </summary>
	public static IEnumerable<_KeyType> Distinct<_KeyType>(this IEnumerable<_KeyType> cSource)
	{
		if (cSource == null)
			yield break;

		var seen = new Dictionary<_KeyType, bool>();

		foreach (var v in cSource)
		{
			if (seen.ContainsKey(v))
				continue;

			seen[v] = true;
			yield return v;
		}
	}

	/// <summary>
	/// Both ends are inclusive: IntRange(2, 4) yields 2, 3, 4, and start &gt; end yields nothing.
	/// </summary>
	public static IEnumerable<int> IntRange(int start, int end)
	{
		for (int i = start; i <= end; i++)
			yield return i;
	}

	public static _DestType[] SelectRange<_DestType>(int start, int end, PredicateFunc<int,_DestType> callback)
	{
		if (end < start)
			return new _DestType[0];

		// Inclusive length: SelectRange(3, 5, f) gives {f(3), f(4), f(5)}, with ret[i - start]
		// holding f(i).
		_DestType[] ret = new _DestType[end - start + 1];

		for (int i = start; i <= end; i++)
			ret[i - start] = callback(i);

		return ret;
	}

	/// <summary>
	/// Two nulls are equal and one null is not; lengths must match before any element is compared.
	/// </summary>
	public static bool ArraysEqual<_Ty>(this _Ty[] v1, _Ty[] v2, IEqualityComparer<_Ty> cComparer = null)
	{
		if (v1 == null && v2 == null)
			return true;

		if (v1 == null || v2 == null)
			return false;

		if (v1.Length != v2.Length)
			return false;

		if (cComparer == null)
			cComparer = EqualityComparer<_Ty>.Default;

		for (int i = 0; i < v2.Length; i++)
			if (!cComparer.Equals(v1[i], v2[i]))
				return false;

		return true;
	}

	/// <summary>
	/// The same comparison, with a function that tells whether two items are equal.
	/// </summary>
	public static bool ArraysEqual<_Ty>(this _Ty[] v1, _Ty[] v2, Func<_Ty, _Ty, bool> areEqual)
	{
		if (v1 == null && v2 == null)
			return true;

		if (v1 == null || v2 == null)
			return false;

		if (v1.Length != v2.Length)
			return false;

		for (int i = 0; i < v2.Length; i++)
			if (!areEqual(v1[i], v2[i]))
				return false;

		return true;
	}

	/// <summary>
	/// Element-wise byte comparison with the same null and length rules as ArraysEqual.
	/// </summary>
	public static bool BytesEqual(this byte[] v1, byte[] v2)
	{
		if (v1 == null && v2 == null)
			return true;

		if (v1 == null || v2 == null)
			return false;

		if (v1.Length != v2.Length)
			return false;

		for (int i = 0; i < v2.Length; i++)
			if (v1[i] != v2[i])
				return false;

		return true;
	}

	/// <summary>
	/// Naive search returning the first offset where v2 occurs in v1. An empty v2 matches at 0; a
	/// v2 longer than v1 skips the loop and returns -1.
	/// </summary>
	public static int IndexOfBytes(this byte[] v1, byte[] v2)
	{
		for (int i = 0; i <= v1.Length - v2.Length; i++)
		{
			bool cFoundMatch = true;

			for (int j = 0; j < v2.Length; j++)
				if (v1[i + j] != v2[j])
				{
					cFoundMatch = false;
					break;
				}

			if (cFoundMatch)
				return i;
		}

		return -1;
	}

	/// <summary>
	/// Applies one change event to destCollection at the same indexes, so destCollection must
	/// already mirror the source position by position.
	/// </summary>
	public static void SyncCollection<TSource,TDest>(this ObservableCollection<TSource> sourceCollection, NotifyCollectionChangedEventArgs changeInfo, IList<TDest> destCollection, Func<TSource,TDest> converter)
	{
		int iIndex = 0;

		switch (changeInfo.Action)
		{
			case NotifyCollectionChangedAction.Add:
				iIndex = changeInfo.NewStartingIndex;

				// Inserts converted items at consecutive indexes starting at NewStartingIndex;
				// items that are not TSource are skipped.
				foreach (TSource v in changeInfo.NewItems.OfType<TSource>())
					destCollection.Insert((iIndex++), converter(v));

				break;
			case NotifyCollectionChangedAction.Remove:
				// Removes from the highest index down so that earlier removals do not shift the
				// indexes still to remove: start 2 with 3 items removes 4, 3, then 2.
				iIndex = changeInfo.OldStartingIndex + changeInfo.OldItems.Count - 1;

				for (; iIndex >= changeInfo.OldStartingIndex; iIndex--)
					destCollection.RemoveAt(iIndex);

				break;
			case NotifyCollectionChangedAction.Replace:
				iIndex = 0;

				for (; iIndex < changeInfo.NewItems.Count; iIndex++)
					destCollection[changeInfo.OldStartingIndex + iIndex] = converter((TSource)changeInfo.NewItems[iIndex]);

				break;
			case NotifyCollectionChangedAction.Move:
				// Only a single-item move is handled; anything else throws.
				if (changeInfo.OldItems.Count != 1)
					throw new Exception("Moving multiple items is not implemented");

				var observableDestinationCollection = destCollection as ObservableCollection<TDest>;

				// An observable destination uses Move so that it raises one Move event; other
				// lists get a remove followed by an insert at the new index.
				if (observableDestinationCollection != null)
					observableDestinationCollection.Move(changeInfo.OldStartingIndex, changeInfo.NewStartingIndex);
				else
				{
					var cCachedDest = destCollection[changeInfo.OldStartingIndex];
					destCollection.RemoveAt(changeInfo.OldStartingIndex);
					iIndex = changeInfo.NewStartingIndex;

					destCollection.Insert(iIndex, cCachedDest);
				}

				break;
			case NotifyCollectionChangedAction.Reset:
				// Reset only clears the destination; repopulating it is left to the caller.
				destCollection.Clear();
				break;
			default:
				break;
		}
	}
	/// <summary>
	/// Both null gives null; otherwise a new array holds a's items followed by b's, treating a null
	/// side as empty.
	/// </summary>
	public static _Ty[] AppendArray<_Ty>(this _Ty[] a, _Ty[] b)
	{
		if (a == null && b == null)
			return null;

		int asize = a == null ? 0 : a.Length;
		int bsize = b == null ? 0 : b.Length;

		_Ty[] ret = new _Ty[asize + bsize];

		if (asize != 0)
			a.CopyTo(ret, 0);

		if (bsize != 0)
			b.CopyTo(ret, asize);

		return ret;
	}

	public static HashSet<T> UnionSets<T>(this HashSet<T> v1, HashSet<T> v2)
	{
		if (v1 != null && v2 != null)
		{
			var ret = new HashSet<T>(v1);
			ret.UnionWith(v2);
			return ret;
		}

		// With one side null, the other set itself is returned, not a copy, so changes to the
		// result affect it.
		return v1 != null ? v1 : v2;
	}

	/// <summary>
	/// Returns true when the values differ, with the ordering in iResult, which lets a comparison
	/// chain stop at the first differing key.
	/// </summary>
	public static bool CompareUInt64(this ulong v, ulong v2, out int iResult)
	{
		iResult = v.CompareTo(v2);
		return iResult != 0;
	}

	public static bool CompareBool(this bool v, bool v2, out int iResult)
	{
		// Orders true before false: true against false gives -1.
		if (v == v2)
			iResult = 0;
		else
			iResult = v ? -1 : 1;

		return iResult != 0;
	}

	public static T[] ConcatArrays<T>(params T[][] sources)
	{
		// Total length is the sum of all source lengths; sources are then copied back to back at a
		// running offset.
		T[] ret = new T[sources.Sum(v => v.Length)];
		int pos = 0;

		foreach (T[] source in sources)
		{
			Array.Copy(source, 0, ret, pos, source.Length);
			pos += source.Length;
		}

		return ret;
	}

	/// <summary>
	/// Counts positions with equal elements, stopping at the shorter sequence: {1,2,3} against
	/// {1,5,3,4} gives 2.
	/// </summary>
	public static int CountEqualPositions<Ty>(this IEnumerable<Ty> s1, IEnumerable<Ty> s2)
	{
		using (var e1 = s1.GetEnumerator())
			using (var e2 = s2.GetEnumerator())
			{
				int iCommonCount = 0;

				while (e1.MoveNext() && e2.MoveNext())
					if (EqualityComparer<Ty>.Default.Equals(e1.Current, e2.Current))
						iCommonCount++;

				return iCommonCount;
			}
	}

	/// <summary>
	/// Same behaviour as ChainSequences: lazy, in order, skipping null sequences.
	/// </summary>
	public static IEnumerable<Ty> ConcatSequences<Ty>(params IEnumerable<Ty>[] cEnumerables)
	{
		foreach (var v in cEnumerables)
		{
			if (v == null)
				continue;

			foreach (var v2 in v)
				yield return v2;
		}
	}

	public static Ty FindOrInsertSorted<Ty>(this IList<Ty> cList, Ty cValue) where Ty : IComparable
	{
		return (Ty)FindOrInsertSortedCore((System.Collections.IList)cList, cValue);
	}

	/// <summary>
	/// Returns an existing element that compares equal, or inserts cValue and returns it; a null
	/// list or value is returned without inserting.
	/// </summary>
	public static object FindOrInsertSortedCore(this System.Collections.IList cList, object cValue)
	{
		if (cList == null || cValue == null)
			return cValue;

		int iInsertPosition = 0;

		for (int i = 0; i < cList.Count; i++)
		{
			// A value that is not IComparable compares as greater than every element, so it never
			// matches and is appended at the end.
			int iCompare = (cValue as IComparable)?.CompareTo(cList[i]) ?? 1;

			if (iCompare == 0)
				return cList[i];

			// The insert point ends up just after the last element that cValue exceeds: in
			// {1,3,5}, value 4 goes at index 2, giving {1,3,4,5}.
			if (iCompare > 0)
				iInsertPosition = i + 1;
		}

		cList.Insert(iInsertPosition, cValue);
		return cValue;
	}

	/// <summary>
	/// A set of keys as a dictionary (each key maps to the default value); repeated keys count once.
	/// </summary>
	public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(IEnumerable<TKey> keys, IEqualityComparer<TKey> comparer)
	{
		// A null comparer falls back to the default; a repeated key just assigns default again.
		var result = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
		foreach (TKey key in keys)
			result[key] = default(TValue);
		return result;
	}
}
