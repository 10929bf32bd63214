using System;
using ZalmeZa.Documents;

/// <summary>
/// The file of a search result, with the time it was last edited.
/// </summary>
public interface IDocumentSource3
{
	DocumentPath Path { get; }
	DateTime LastEdited { get; }
}
