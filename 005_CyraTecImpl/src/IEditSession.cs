/*
 * Describes a disposable editing session through which the language service handles typed
 * characters, commands, parse requests, highlighting, navigation and text replacement. Most
 * members take both a Visual Studio text view and an ITextBuffer, so callers must pass the pair
 * that belong together. The session exposes identity GUIDs, dirty and tracking flags, a smart-tag
 * manager and a navigator. It receives its position tracker only through a setter.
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

public interface IEditSession : System.IDisposable
{
	bool IsDirty
	{
		get;
	}

	System.Guid ServiceId
	{
		get;
	}

	bool IsTracking
	{
		get;
	}

	System.Guid SessionId
	{
		get;
	}

	/// <summary>
	/// Set-only: the session cannot return the tracker, so a caller that needs it later must keep
	/// its own reference.
	/// </summary>
	IPositionTracker Positioner
	{
		set;
	}

	IUniversalSmartTagManager SmartTagManager
	{
		get;
	}

	ManagerBase Navigator
	{
		get;
	}

	/// <summary>
	/// Reports through the out parameter whether committing changed anything.
	/// </summary>
	void Commit(out bool changed);

	void ApplyRange(ITextBuffer buffer, SourceCoordinates start, SourceCoordinates end, SourceCoordinates caret, bool select);

	void HandleChar(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, char ch, ITextBuffer buffer);

	/// <summary>
	/// Like HandleChar, but with a ref flag that the method can both read and set.
	/// </summary>
	void HandleCharWithFlag(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, char ch, ITextBuffer buffer, ref bool handled);

	/// <summary>
	/// Returns its answer through an out parameter rather than a return value.
	/// </summary>
	void CanHandle(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, out bool result);

	void RequestParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper reason, int line, int column, int offset, ITextBuffer buffer);

	int QueryCommand(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, uint commandId);

	/// <summary>
	/// The uint options and the two nint arguments match the shape of IOleCommandTarget.Exec's
	/// option and input/output pointer parameters, and the int result matches that method's status
	/// return.
	/// </summary>
	int ExecuteCommand(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, uint commandId, uint options, nint input, nint output);

	void Highlight(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, int line, int column);

	ClassifiedToken ResolveToken(ISymbolSource source, string text);

	string[] GetLinesText(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines lines, ITextBuffer buffer, int startLine, int endLine, int maxLines);

	SourceRange LocateTarget(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, SourceCoordinates position);

	string GetSuggestion(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, int line, int column, bool extended, out string details);

	/// <summary>
	/// Returns span-and-text pairs as an IEnumerable and hands back a separate range through a
	/// nullable out parameter, which may be null.
	/// </summary>
	System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> GetReplacements(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, Microsoft.VisualStudio.TextManager.Interop.TextSpan span, SearchDirection direction, out SourceRange? range);

	void NavigateTo(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, SourceCoordinates position);

	void SetWindowMode(Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow codeWindow, bool enabled);

	bool CanNavigate(NavigationKind kind, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer);

	void NavigateWithCodeMap(NavigationKind kind, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, ICodeMapProvider codeMap);

	/// <summary>
	/// The tag is untyped and is read through an out parameter; SetSessionTag stores one for the
	/// same view and buffer pair.
	/// </summary>
	void GetSessionTag(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, out object tag);

	void SetSessionTag(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, object tag);

	/// <summary>
	/// Takes the work as a ThreadStart delegate and returns a bool.
	/// </summary>
	bool TryInvoke(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, System.Threading.ThreadStart action);

	void CloseView(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view);

	/// <summary>
	/// The span is passed by ref, so the caller's value may be rewritten in place.
	/// </summary>
	bool TryAdjustSpan(ITextBuffer buffer, ref Microsoft.VisualStudio.TextManager.Interop.TextSpan span, bool extend);

	bool IsReady();

	bool Accept(IViewOptions options);

	void BindLines(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines lines);
}
