/*
 * Declares the handler a language service creates for each source file. It carries the lifecycle
 * calls Initialize, Attach and Detach. It answers line, text, range, word and token queries for a
 * SourceHandle, runs searches, and saves and restores per-handle state. Disposing it ends its
 * lifetime.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public interface ISourceFileHandler : IDisposable
{
	void Initialize(SourceHandle c, ZalmeZa.Editor.Coordinates.IMarkupSink b, IErrorSink a);

	void Attach(CppProjectEngine.Interfaces.ISourceFileEditorWithSnippets a, char b);

	/// <summary>
	/// The ref bool lets Detach report a result back to the caller.
	/// </summary>
	void Detach(SourceHandle c, char b, ref bool a);
	bool IsReady { get; }
	int GetLineCount(SourceHandle b, ZalmeZa.Editor.Coordinates.IEditContext a);
	int GetLineLength(SourceHandle d, ZalmeZa.Editor.Coordinates.IEditContext c, uint b, IntPtr a, IntPtr e);
	void SetLine(SourceHandle b, int a);
	Token FindToken(ILineSource b, string a);
	string[] GetText(SourceHandle a, ZalmeZa.Editor.Coordinates.SourceCoordinates b, int c);
	ZalmeZa.Editor.Coordinates.SourceRange GetRange(SourceHandle b, ZalmeZa.Editor.Coordinates.SourceCoordinates a);
	string GetWord(SourceHandle c, int b, out string a);
	/// <summary>
	/// The out range is nullable, so callers must check HasValue before using it.
	/// </summary>
	IEnumerable<ScopeTag> GetTokens(SourceHandle c, ZalmeZa.Editor.Coordinates.SourceRange d, SearchOptions a, out ZalmeZa.Editor.Coordinates.SourceRange? b);
	IVariableScope Tokenizer { get; }
	ITextRegion Host { get; }
	ITokenInfo GetSnippet(ITokenKey a);
	bool CanSearch(SearchMode b, SourceHandle a);
	void Search(SearchMode b, SourceHandle a, IStatusCallback c);
	/// <summary>
	/// The state is typed only as object, so only the implementation knows its shape. Pass
	/// RestoreState what SaveState produced.
	/// </summary>
	void SaveState(SourceHandle a, out object b);
	void RestoreState(SourceHandle b, object a);
	bool Contains(System.Drawing.Point b, System.Threading.ThreadStart a);
	/// <summary>
	/// The TextSpan is passed by ref, so the call may change the span the caller holds.
	/// </summary>
	bool TryInsert(CppProjectEngine.Interfaces.ISourceFileEditorWithSnippets c, ref Microsoft.VisualStudio.TextManager.Interop.TextSpan b, bool a);
	Guid Id { get; }
	/// <summary>
	/// Write-only: the encoding manager can be set but not read through this interface.
	/// </summary>
	CppProjectEngine.Interfaces.IFileEncodingManager EncodingManager { set; }
	bool IsDirty { get; }
	ISettingsItem Settings { get; }
}
