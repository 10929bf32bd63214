/*
 * Maps enum member names to values by reflecting over the enum's public static fields into
 * per-type dictionaries; the nested class holds a separate case-insensitive table, and both
 * parsers return null for null or unknown names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MeldeTia.Tools;

[PersistentStore]
public class EnumNameLookup<_Type> where _Type : struct, System.Enum
{

	static Dictionary<string, _Type> m_NameToValueCaseSensitive = typeof(_Type).GetFields(BindingFlags.Public | BindingFlags.Static).ToOverridingDictionary(x => x.Name, x => (_Type)x.GetValue(null));

	public static _Type? Parse(string name)
	{
		// Null is checked first since Dictionary lookups throw on a null key.
		if (name != null && m_NameToValueCaseSensitive.TryGetValue(name, out var ret))
			return ret;
		return null;
	}

	public static class CaseInsensitiveLookup
	{
		static Dictionary<string, _Type> m_NameToValue = typeof(_Type).GetFields(BindingFlags.Public | BindingFlags.Static).ToOverridingDictionary(x => x.Name, x => (_Type)x.GetValue(null), StringComparer.InvariantCultureIgnoreCase);

		public static _Type? ParseIgnoreCase(string name)
		{
			if (name != null && m_NameToValue.TryGetValue(name, out var ret))
				return ret;
			return null;
		}
	}
}
