using System;
using System.Collections.Generic;
using System.Text;

namespace BSPEngine
{
	/// <summary>
	/// Expands the $$NAME$$ references (e.g. $$SYS:MCU_ID$$) of BSP and debug method strings.
	/// </summary>
	public static class VariableHelper
	{
		/// <summary>
		/// Replaces each $$NAME$$ with its value from the first dictionary that defines it (the
		/// second one supplies defaults); a name that neither defines stays as it is. Null gives
		/// null.
		/// </summary>
		public static string ExpandVariables(string text, IDictionary<string, string> variables, IDictionary<string, string> defaults = null)
		{
			if (text == null || !text.Contains("$$"))
				return text;

			var sb = new StringBuilder();
			int pos = 0;
			while (pos < text.Length)
			{
				int start = text.IndexOf("$$", pos, StringComparison.Ordinal);
				int end = start == -1 ? -1 : text.IndexOf("$$", start + 2, StringComparison.Ordinal);
				if (end == -1)
					break;

				string name = text.Substring(start + 2, end - start - 2);
				sb.Append(text, pos, start - pos);
				string value;
				if ((variables != null && variables.TryGetValue(name, out value)) || (defaults != null && defaults.TryGetValue(name, out value)))
				{
					sb.Append(value);
					pos = end + 2;
				}
				else
				{
					// The closing "$$" may open the next reference, so only the opening one is
					// passed over.
					sb.Append("$$");
					pos = start + 2;
				}
			}
			sb.Append(text, pos, text.Length - pos);
			return sb.ToString();
		}

		/// <summary>
		/// Expands each string of the list; null gives null.
		/// </summary>
		public static string[] ExpandVariables(string[] texts, IDictionary<string, string> variables, IDictionary<string, string> defaults = null)
		{
			if (texts == null)
				return null;
			var result = new string[texts.Length];
			for (int i = 0; i < texts.Length; i++)
				result[i] = ExpandVariables(texts[i], variables, defaults);
			return result;
		}
	}
}
