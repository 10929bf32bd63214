using System.Text;

namespace MeldeTia.Text
{
	/// <summary>
	/// Turns the tabs of a line into the spaces up to the next tab stop, so that the line shows as
	/// the editor lays it out (part 016's changeset review shows removed lines this way).
	/// </summary>
	public class TabExpander
	{
		readonly int _TabSize;

		public TabExpander(int tabSize)
		{
			_TabSize = tabSize;
		}

		/// <summary>
		/// "a\tb" with stops every 4 columns gives "a   b".
		/// </summary>
		public string Expand(string text)
		{
			if (text == null || text.IndexOf('\t') < 0)
				return text;
			var result = new StringBuilder(text.Length + 8);
			foreach (char c in text)
			{
				if (c == '\t')
					result.Append(' ', TabStopMath.TabsUntilNextMode(result.Length, _TabSize));
				else
					result.Append(c);
			}
			return result.ToString();
		}
	}
}
