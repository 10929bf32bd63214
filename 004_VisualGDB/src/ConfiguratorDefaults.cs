using System.Collections.Generic;
using BSPEngine;

/// <summary>
/// The property values of the smart configurators that the user set for earlier projects, kept in
/// the preferences (one chunk for all configurators: a property's full ID begins with its
/// configurator's group ID).
/// </summary>
public class ConfiguratorDefaults
{
	readonly IWritableValueSource<StoredValues> _Source;

	public ConfiguratorDefaults(IWritableValueSource<StoredValues> source)
	{
		_Source = source;
	}

	/// <summary>
	/// The remembered values, by full property ID; empty when nothing was remembered.
	/// </summary>
	public Dictionary<string, string> Values => PropertyDictionary.ReadPropertyDictionary(_Source.Current?.Values);

	/// <summary>
	/// Remembers the values (the ones the user changed); values remembered earlier for other
	/// properties stay.
	/// </summary>
	public void Remember(Dictionary<string, string> values)
	{
		var merged = Values;
		foreach (var kv in values ?? new Dictionary<string, string>())
			merged[kv.Key] = kv.Value;
		_Source.Fetch().Values = PropertyDictionary.MakePropertyDictionary(merged);
	}

	public class StoredValues
	{
		public PropertyDictionary Values;
	}
}
