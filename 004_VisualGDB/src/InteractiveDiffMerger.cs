using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline.Patcher;

/// <summary>
/// Merges a reply that rewrites the sent snippets whole, change by change, so that the user can
/// review each change (the interactive diff strategy): the reply snippet is compared with the sent
/// lines, and each run of changed lines becomes one edit of the file (at the sent excerpt's place).
/// A reply snippet that names no sent file is rejected.
/// </summary>
public class InteractiveDiffMerger
{
	public readonly Document[] Files;
	public readonly IDocumentHost Context;

	public InteractiveDiffMerger(Document[] files, IDocumentHost context)
	{
		Files = files;
		Context = context;
	}

	public void Merge(int step, Document[] replies, SemanticPatchSet patches, out RejectedEdit[] rejectedEdits)
	{
		var rejected = new List<RejectedEdit>();
		foreach (var reply in replies)
		{
			var sent = Files.FirstOrDefault(f => f.Key == reply.Key);
			if (sent == null)
			{
				rejected.Add(new RejectedEdit(reply.Key, reply.Key + " is not one of the files that were sent. Only edit the files shown."));
				continue;
			}

			var path = sent.Source?.Path ?? default(DocumentPath);
			var oldLines = sent.Lines ?? new string[0];
			var newLines = reply.Lines ?? new string[0];
			int offset = sent.RelevantRange?.InclusiveStart.Line ?? 0;
			var changes = new ChangeSet(string.Join("\n", oldLines), string.Join("\n", newLines));

			foreach (var change in changes.Changes)
			{
				if (change is ChangeSet.LineChange lc)
					patches.AddEdit(new CoarseTextEdit(path, offset + lc.Lines.OldStart, offset + lc.Lines.OldEnd, changes.NewLines.Skip(lc.Lines.NewStart).Take(lc.Lines.NewEnd - lc.Lines.NewStart).ToArray()));
				else if (change is ChangeSet.ChangeGroup cg)
					patches.AddEdit(new CoarseTextEdit(path, offset + cg.OldLine, offset + cg.OldLine + 1, new[] { changes.NewLines[cg.NewLine] }));
			}
		}
		rejectedEdits = rejected.ToArray();
	}
}
