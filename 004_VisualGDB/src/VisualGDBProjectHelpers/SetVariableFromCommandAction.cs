using System.Text.RegularExpressions;
using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Runs a command and sets a project variable from its output: the first line that matches
	/// RegularExpression gives the value (its first group, or the whole match without groups).
	/// </summary>
	public class SetVariableFromCommandAction : CommandLineAction
	{
		public string VariableName;
		public string RegularExpression;

		/// <summary>
		/// Null when no line matches; an empty expression takes the first line.
		/// </summary>
		public static string ParseOutput(string regularExpression, string[] lines)
		{
			if (lines == null)
				return null;
			if (string.IsNullOrEmpty(regularExpression))
				return lines.Length > 0 ? lines[0] : null;
			var rg = new Regex(regularExpression);
			foreach (var line in lines)
			{
				var m = rg.Match(line ?? "");
				if (m.Success)
					return m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
			}
			return null;
		}

		public override string ToString() => "Set $(" + VariableName + ") from the output of " + CommandLine;
	}
}
