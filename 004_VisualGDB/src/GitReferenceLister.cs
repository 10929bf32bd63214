/*
 * Feeds each output line to the base parser, then turns each regex match into one reference;
 * References returns an array copy of the references gathered so far.
 */
using System.Collections.Generic;
using System.Linq;

public partial class GitReferenceLister
{
	private class GitTagCollector : GitReferenceLister.OutputParser<GitReferenceLister.GitReference[]>
	{
		readonly List<GitReference> _References = new List<GitReference>();

		public override GitReference[] References => _References.ToArray();

		public override void LineReceived(CommandChannel channel, SwitchState state, string line)
		{
			base.LineReceived(channel, state, line);
			RegexMatch m = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.Mbed.LibraryGitTag.Match(line);
			if (m.Success)
				_References.Add(new GitReference(m.Groups[1].Value, m.Groups[3].Value, m.Groups[3].Value, m.Groups[2].Value == "tags"));
		}
	}
}
