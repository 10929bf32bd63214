using System;
using System.Collections.Generic;

namespace GardaTec.Terminal.Tools
{
	/// <summary>
	/// Orders names the way people count: runs of digits compare by their value ("file2" before
	/// "file10"), the text between them by the given comparer.
	/// </summary>
	public class NaturalStringComparer : IComparer<string>
	{
		readonly StringComparer _TextComparer;

		public NaturalStringComparer(StringComparer textComparer)
		{
			_TextComparer = textComparer;
		}

		public int Compare(string x, string y)
		{
			if (x == null || y == null)
				return x == null ? (y == null ? 0 : -1) : 1;

			int i = 0, j = 0;
			while (i < x.Length && j < y.Length)
			{
				bool digits = char.IsDigit(x[i]);
				if (digits != char.IsDigit(y[j]))
					return _TextComparer.Compare(x.Substring(i), y.Substring(j));

				int endX = RunEnd(x, i, digits), endY = RunEnd(y, j, digits);
				int result;
				if (digits)
				{
					// Leading zeros do not count; a longer run of significant digits is larger.
					string a = x.Substring(i, endX - i).TrimStart('0'), b = y.Substring(j, endY - j).TrimStart('0');
					result = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
				}
				else
					result = _TextComparer.Compare(x.Substring(i, endX - i), y.Substring(j, endY - j));
				if (result != 0)
					return result;
				i = endX;
				j = endY;
			}
			return (x.Length - i).CompareTo(y.Length - j);
		}

		static int RunEnd(string text, int start, bool digits)
		{
			int end = start;
			while (end < text.Length && char.IsDigit(text[end]) == digits)
				end++;
			return end;
		}
	}
}
