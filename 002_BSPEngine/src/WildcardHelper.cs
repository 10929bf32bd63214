using System.Text;
using System.Text.RegularExpressions;

namespace BSPEngine
{
	public static class WildcardHelper
	{
		/// <summary>
		/// A regex that matches the whole of a text fitting the wildcard: '*' stands for any run of
		/// characters, '?' for one character, everything else for itself ("*.c" matches "a.c" but not
		/// "a.cpp").
		/// </summary>
		public static Regex WildcardToRegex(string wildcard, bool ignoreCase)
		{
			var pattern = new StringBuilder("^");
			foreach (char c in wildcard ?? "")
			{
				if (c == '*')
					pattern.Append(".*");
				else if (c == '?')
					pattern.Append('.');
				else
					pattern.Append(Regex.Escape(c.ToString()));
			}
			pattern.Append('$');
			return new Regex(pattern.ToString(), ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
		}
	}
}
