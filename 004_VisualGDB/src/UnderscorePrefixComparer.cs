using System;
using System.Collections.Generic;

/// <summary>
/// Represents a comparer that places strings with more leading underscores before the others,
/// falling back to the base comparer when the underscore counts match.
/// </summary>
public class UnderscorePrefixComparer : IComparer<string>
{
	readonly StringComparer m_BaseComparer;

	public UnderscorePrefixComparer(StringComparer baseComparer)
	{
		m_BaseComparer = baseComparer;
	}

	public static int CountLeadingUnderscores(string s)
	{
		if (s == null)
			return 0;
		int i;
		for (i = 0; i < s.Length; i++)
			if (s[i] != '_')
				break;
		return i;
	}

	public int Compare(string x, string y)
	{
		// With a null operand, ordering falls entirely to the base comparer.
		if (x != null && y != null)
		{
			var xu = CountLeadingUnderscores(x);
			var yu = CountLeadingUnderscores(y);
			if (xu != yu)
				return yu - xu;
		}
		return m_BaseComparer.Compare(x, y);
	}

	public static readonly UnderscorePrefixComparer Default = new UnderscorePrefixComparer(StringComparer.OrdinalIgnoreCase);
}
