using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObroVex.Templates;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// The errors that one AI step is asked about (AIEditSession.StartEdit): the entries of the error
/// set that the prompt selected (ErrorSetLookup), of which the step keeps those that lie in the
/// snippets it sends (Attach); the ones in code that the AI's reply rewrote count as fixed and are
/// dropped (ExcludeFixed). What is left is reported with the step (its attached errors).
/// </summary>
internal class ErrorSetContext
{
	readonly ActionableReference[] _ErrorSet;
	List<ActionableReference> _Attached = new List<ActionableReference>();

	/// <summary>
	/// The template of the step that the errors are attached for.
	/// </summary>
	public readonly AdvancedPromptTemplate Template;

	/// <summary>
	/// The errors attached to the step; empty until Attach finds any.
	/// </summary>
	public ActionableReference[] Messages => _Attached.ToArray();

	public ErrorSetContext(AIEngine host, AdvancedPromptTemplate template, ActionableReference[] errorSet)
	{
		Template = template;
		_ErrorSet = errorSet ?? new ActionableReference[0];
	}

	/// <summary>
	/// Whether the steps of the template are offered error sets to fix: only editing steps change
	/// the code that the errors are in (context discovery and auxiliary steps do not).
	/// </summary>
	public static bool HandlesBuildErrorFixing(AdvancedPromptTemplate template) => template.Timeline == AISessionTimelineType.Editing;

	/// <summary>
	/// Keeps the errors of the set that lie in one of the outgoing snippets (in its relevant
	/// lines, or anywhere in it when it quotes the whole file).
	/// </summary>
	public void Attach(Document[] outgoing)
	{
		_Attached = _ErrorSet.Where(m => outgoing?.Any(d => Covers(d, m)) == true).ToList();
	}

	/// <summary>
	/// Drops the attached errors that lie in the code that the AI's reply replaced.
	/// </summary>
	public void ExcludeFixed(List<Document> updatedFiles)
	{
		if (updatedFiles == null || updatedFiles.Count == 0)
			return;
		_Attached.RemoveAll(m => updatedFiles.Any(d => Covers(d, m)));
	}

	static bool Covers(Document document, ActionableReference message)
	{
		if (document == null || string.IsNullOrEmpty(document.FileName) || string.IsNullOrEmpty(message?.FilePath))
			return false;

		// Snippets name their file by its full path or by its name alone.
		var path = message.FilePath;
		if (!StringComparer.InvariantCultureIgnoreCase.Equals(document.FileName, path) &&
			!StringComparer.InvariantCultureIgnoreCase.Equals(document.FileName, Path.GetFileName(path)))
			return false;

		if (document.RelevantRange is ZalmeZa.Editor.Coordinates.SourceRange range)
			return message.Range.InclusiveStart.Line <= range.ExclusiveEnd.Line && message.Range.ExclusiveEnd.Line >= range.InclusiveStart.Line;
		return true;
	}
}
