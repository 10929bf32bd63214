/*
 * A file session that finds issues in a range of a document, gives suggestions at a position and
 * formats text there.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

public interface ISourceAnalyzer : ISourceBase, IFileSession, IDisposable, IDisposableResource
{
	/// <summary>
	/// The out range can be null.
	/// </summary>
	IEnumerable<DocumentRun> FindIssues(ISourceDocument buffer, SourceRange range, CodeActionOptions options, out SourceRange? outline);
	string[] GetSuggestions(ISourceDocument buffer, SourceCoordinates position);
	string Format(ISourceDocument buffer, SourceCoordinates position, string previousName);
}
