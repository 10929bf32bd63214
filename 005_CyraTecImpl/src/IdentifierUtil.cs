/*
 * Normalizes identifiers: strips leading underscores or a one-character prefix plus "_", compares
 * names ignoring those prefixes, underscores and case, and builds prefixed names with a
 * case-adjusted first letter.
 */
using System;

internal static class IdentifierUtil
{
	public static string StripPrefix(string name)
	{
		if (string.IsNullOrEmpty(name))
			return "";
		// "__x" becomes "x"; otherwise a second-character underscore drops two characters
		// ("m_count" becomes "count"), but only for names of three or more characters.
		if (name[0] == '_')
			return name.TrimStart('_');
		if (name.Length >= 3 && name[1] == '_')
			return name.Substring(2);
		return name;
	}

	public static bool NamesEqual(string left, string right)
	{
		left = StripPrefix(left);
		right = StripPrefix(right);
		// With prefixes and underscores gone, "m_item_count" equals "ItemCount".
		left = left.Replace("_", "");
		right = right.Replace("_", "");
		return StringComparer.InvariantCultureIgnoreCase.Compare(left, right) == 0;
	}

	public static string FormatIdentifier(string name, string prefix, CppProjectEngine.Settings.CppLanguageServiceSettings.IdentifierCase identifierCase, bool stripPrefix)
	{
		if (stripPrefix)
			name = StripPrefix(name);

		if (name.Length > 0)
		{
			// Only the first character changes; any other case setting leaves it alone.
			if (identifierCase == CppProjectEngine.Settings.CppLanguageServiceSettings.IdentifierCase.Uppercase)
				name = char.ToUpper(name[0]).ToString() + name.Substring(1);
			else if (identifierCase == CppProjectEngine.Settings.CppLanguageServiceSettings.IdentifierCase.Lowercase)
				name = char.ToLower(name[0]).ToString() + name.Substring(1);
		}

		return prefix + name;
	}
}
