using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Pairs the diffs of an AI reply with the files that the step sent (DiffPatcher): each snippet of
/// the reply that names a sent snippet (by its Key) gives a PatchFile with the diff's lines as its
/// Targets, laid over the whole file: the sent lines when the snippet quoted the whole file, else
/// the file as it is on the disk (RelevantRange keeps the part that was sent). Reply snippets that
/// name no sent file are left out.
/// </summary>
public static class EditMapper
{
	public static PatchFile[] MapPatches(Document[] replies, Document[] files)
	{
		var result = new List<PatchFile>();
		foreach (var reply in replies ?? new Document[0])
		{
			var file = files?.FirstOrDefault(f => f.Key == reply.Key);
			if (file == null)
				continue;

			var path = file.Source?.Path ?? default(ZalmeZa.Documents.DocumentPath);
			var lines = file.Lines;
			if (file.RelevantRange != null && path.IsValid && File.Exists(path.FullPath))
				lines = File.ReadAllLines(path.FullPath);

			result.Add(new PatchFile
			{
				FileName = file.FileName,
				Language = file.Language,
				Lines = lines ?? new string[0],
				RelevantRange = file.RelevantRange,
				Source = file.Source,
				Sources = file.Lines,
				Targets = reply.Lines ?? new string[0],
				Title = reply.Key,
			});
		}
		return result.ToArray();
	}
}
