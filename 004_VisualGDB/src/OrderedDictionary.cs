using System.Collections.Generic;

/// <summary>
/// Values by key, where setting a key again replaces its value.
/// </summary>
public class OrderedDictionary<TKey, TValue>
{
	readonly Dictionary<TKey, TValue> _Values;

	public OrderedDictionary(IEqualityComparer<TKey> comparer)
	{
		_Values = new Dictionary<TKey, TValue>(comparer);
	}

	public TValue this[TKey key]
	{
		get => _Values[key];
		set => _Values[key] = value;
	}

	public bool TryGetValue(TKey key, out TValue value) => _Values.TryGetValue(key, out value);
}
