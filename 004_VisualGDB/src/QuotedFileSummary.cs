/*
 * Pairs a document's full path with its snippet name.
 */
using ZalmeZa.Documents;

public record struct QuotedFileSummary(DocumentPath FullPath, string SnippetName);
