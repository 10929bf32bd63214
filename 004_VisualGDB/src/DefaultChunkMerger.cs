using System.Linq;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline.Patcher;

/// <summary>
/// Merges a reply that rewrites the sent snippets whole (the default merging strategy): a reply
/// snippet named like a sent one replaces the sent lines (the whole file, or the sent excerpt's
/// lines); a reply snippet that names no sent file is a new file, which the patch set gets as a
/// reference.
/// </summary>
public class DefaultChunkMerger
{
	public readonly Document[] Files;
	public readonly IDocumentHost Context;

	public DefaultChunkMerger(Document[] files, IDocumentHost context)
	{
		Files = files;
		Context = context;
	}

	public void Merge(int step, Document[] replies, SemanticPatchSet patches)
	{
		foreach (var reply in replies)
		{
			var sent = Files.FirstOrDefault(f => f.Key == reply.Key);
			if (sent == null)
			{
				patches.AddReference(reply, reply.Key);
				continue;
			}

			var path = sent.Source?.Path ?? default(DocumentPath);
			var lines = reply.Lines ?? new string[0];
			if (sent.RelevantRange == null)
				patches.AddEdit(CoarseTextEdit.ReplaceEntireFile(path, lines));
			else
			{
				var range = sent.RelevantRange.Value;
				int start = range.InclusiveStart.Line;
				patches.AddEdit(new CoarseTextEdit(path, start, start + (sent.Lines?.Length ?? 0), lines));
			}
		}
	}
}
