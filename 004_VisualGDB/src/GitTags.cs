/*
 * Gathers git references from command output, turning each line that matches the library git tag
 * pattern into a reference; Result gives a new array of those collected so far.
 */
using System.Collections.Generic;

public partial class GitTags
{
	private class GitReferenceCollector : CollectorBase<GitReference[]>
	{
		readonly List<GitReference> m_References = new List<GitReference>();

		public override GitReference[] Result
		{
			get { return m_References.ToArray(); }
		}

		public override void LineReceived(CommandSession session, OutputChannel channel, string line)
		{
			base.LineReceived(session, channel, line);
			PatternMatch match = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.Mbed.LibraryGitTag.Match(line);
			// Group 3 fills two constructor arguments, and the last argument is true only when
			// group 2 is exactly "tags".
			if (match.Success)
				m_References.Add(new GitReference(match.Groups[1].Value, match.Groups[3].Value, match.Groups[3].Value, match.Groups[2].Value == "tags"));
		}
	}
}
