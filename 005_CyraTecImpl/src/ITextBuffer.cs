/*
 * Wraps an editor text buffer. It reads text whole, by line or by span, counts lines and line
 * lengths, and writes back edits, replacements, span tags, records and keyed metadata.
 */
using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;
using CompilerFlagChunkForCodeSense = CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense;
using CompilerFlagsForCodeSense = CppProjectEngine.Interfaces.CompilerFlagsForCodeSense;
using ZalmeZa.Editor.Coordinates;

public interface ITextBuffer
{
	int ChangeCount
	{
		get;
	}

	ClassifiedToken GetToken(int line, int column);

	string GetText();

	string GetLine(int line);

	string GetText(int startLine, int startColumn, int endLine, int endColumn);

	Microsoft.VisualStudio.TextManager.Interop.IVsTextLines GetTextLines();

	int GetLineCount();

	int GetLineLength(int line);

	/// <summary>
	/// range is optional and defaults to null, so callers that do not limit the edit can leave it
	/// out.
	/// </summary>
	void ApplyEdits(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> edits, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, SourceRange? range = null);

	string GetNewLine(int line);

	void SetSpanTag(object tag, Microsoft.VisualStudio.TextManager.Interop.TextSpan span);

	/// <summary>
	/// Takes the same element type that ParseContext holds in its spans field.
	/// </summary>
	void SetSpans(SourceSpanInfo[] spans);

	void ApplyReplacements(string path, ReplacementEdit[] edits);

	/// <summary>
	/// Takes the same list type that ParseContext holds in its records field, so a parse result's
	/// records can be passed straight in.
	/// </summary>
	void SetRecords(System.Collections.Generic.List<ParseContext.SpanRecord> records);

	void Attach(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view);

	void SetMetadata(string key, SourceRange range);
}
