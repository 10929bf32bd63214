using System;
using System.Collections.Generic;

/// <summary>
/// Values by key, where setting a key again replaces its value; Values gives them in the order in
/// which their keys were first set.
/// </summary>
public class OrderedDictionary<TKey, TValue>
{
	readonly Dictionary<TKey, TValue> _Values;
	readonly List<TKey> _Order = new List<TKey>();

	public OrderedDictionary(IEqualityComparer<TKey> comparer)
	{
		_Values = new Dictionary<TKey, TValue>(comparer);
	}

	public TValue this[TKey key]
	{
		get => _Values[key];
		set
		{
			if (!_Values.ContainsKey(key))
				_Order.Add(key);
			_Values[key] = value;
		}
	}

	public int Count => _Values.Count;

	public IEnumerable<TValue> Values
	{
		get
		{
			foreach (var key in _Order)
				yield return _Values[key];
		}
	}

	public bool TryGetValue(TKey key, out TValue value) => _Values.TryGetValue(key, out value);

	/// <summary>
	/// The value of the key; a key not set yet gets the value that the factory makes for it.
	/// </summary>
	public TValue GetOrInsert(TKey key, Func<TKey, TValue> factory)
	{
		if (!_Values.TryGetValue(key, out var value))
			this[key] = value = factory(key);
		return value;
	}
}
