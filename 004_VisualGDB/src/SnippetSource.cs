using System;
using ZalmeZa.Documents;

/// <summary>
/// Where a snippet that an AI step sends comes from (Document.Source): the file it quotes, whether
/// the AI may change it (a read-only file is sent as context only), the number of the session's
/// step that last changed the file (0: unchanged in the session; a snippet is quoted again only
/// from that step on), the edit target that made it, and a recoverable error met while the snippet
/// was formatted (null: none), which the step reports as a warning.
/// </summary>
public class SnippetSource
{
	public readonly DocumentPath Path;
	public readonly bool IsWritable;
	public readonly int Generation;
	public readonly EditTarget Owner;
	public Exception Error;

	public SnippetSource(DocumentPath path, bool isWritable, int generation, EditTarget owner)
	{
		Path = path;
		IsWritable = isWritable;
		Generation = generation;
		Owner = owner;
	}
}
