using System.Collections.Generic;

namespace MeldeTia.Tools
{
	public static class TextLineExtensions
	{
		/// <summary>
		/// Removes the leading whitespace that all non-blank lines share, so that the least indented
		/// line starts at column 0. Blank lines are left as they are.
		/// </summary>
		public static void TrimExtraIndentation(this List<string> lines)
		{
			int common = -1;
			foreach (var line in lines)
			{
				if (string.IsNullOrWhiteSpace(line))
					continue;
				int indent = 0;
				while (indent < line.Length && char.IsWhiteSpace(line[indent]))
					indent++;
				if (common == -1 || indent < common)
					common = indent;
			}

			if (common <= 0)
				return;

			for (int i = 0; i < lines.Count; i++)
			{
				if (!string.IsNullOrWhiteSpace(lines[i]))
					lines[i] = lines[i].Substring(common);
			}
		}
	}
}
