using System.Collections.Generic;
using System.Text;

/// <summary>
/// What the build message parsers made of a build log, as text that can be compared with an
/// earlier run (BuildMessageRegexTester): the finished messages with their notes, then every log
/// line that links to a source location.
/// </summary>
class ParsedLogReport
{
	public List<BuildMessage> MessageBoxes = new List<BuildMessage>();
	public List<LogLineData> WebLinks = new List<LogLineData>();

	public string GetParsedLogLines()
	{
		var sb = new StringBuilder();
		foreach (var msg in MessageBoxes)
		{
			sb.AppendLine(msg.ToString());
			foreach (var loc in msg.IncludedFrom ?? new LogSource[0])
				sb.AppendLine("\tincluded from " + loc);
			foreach (var note in msg.RequiredFrom ?? new BuildNote[0])
				sb.AppendLine("\t" + note);
			foreach (var note in msg.CallStack ?? new BuildNote[0])
				sb.AppendLine("\t" + note);
		}

		sb.AppendLine("----");
		foreach (var line in WebLinks)
		{
			if (!line.FilePosition.bValid)
				continue;
			string link = line.LinkLength > 0 && line.LinkStart + line.LinkLength <= line.Text.Length ? line.Text.Substring(line.LinkStart, line.LinkLength) : "";
			sb.AppendLine(string.Format("{0} [{1}] -> {2}", line.Text, link, line.FilePosition));
		}
		return sb.ToString();
	}
}
