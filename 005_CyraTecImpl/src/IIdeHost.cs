/*
 * Abstracts the IDE for the language service. It exposes the language host, fonts and colors, the
 * code map, editor preferences, and the debugging and initialization state, and it opens views,
 * sessions and buffers. It also registers filter and handler pairs under two GUIDs, stores
 * comment-based tasks for a path and reads options by name.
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

public interface IIdeHost
{
	ILanguageHost Language
	{
		get;
	}

	GalleRio.CppEngine.IFontsAndColorsReader FontsAndColors
	{
		get;
	}

	bool IsDebugging
	{
		get;
	}

	bool IsInitialized
	{
		get;
	}

	GalleRio.ICodeMapProvider CodeMap
	{
		get;
	}

	GalleRio.IntelliSense.IImageListHolder GetImageHolder();

	EditorPreferences Preferences
	{
		get;
	}

	void OnIdle(bool isIdle);

	bool ShouldTrack(nint handle);

	string GetFilePath(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines lines);

	void ApplyOptions(OptionFlags options);

	/// <summary>
	/// The activate parameter defaults to true, so callers that omit it pass true.
	/// </summary>
	Microsoft.VisualStudio.TextManager.Interop.IVsTextView OpenView(string path, TextRange range, bool activate = true);

	System.Windows.Forms.ImageList GetImageList();

	/// <summary>
	/// Unsubscribe takes the same filter and handler pair, so a caller must keep both to undo a
	/// Subscribe.
	/// </summary>
	void Subscribe(System.Guid paneId, System.Guid ownerId, TextFilter filter, MessageHandler handler);

	void Unsubscribe(TextFilter filter, MessageHandler handler);

	/// <summary>
	/// BeginSession takes no path while OpenSession takes one; both return an IEditSession, which
	/// is IDisposable.
	/// </summary>
	IEditSession BeginSession();

	IEditSession OpenSession(string path);

	ITextBuffer GetBuffer(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view);

	/// <summary>
	/// An untyped service lookup by Type, whose result the caller must cast.
	/// </summary>
	object GetService(System.Type serviceType);

	System.Collections.Generic.IEnumerable<BufferEntry> GetBufferEntries();

	GalleRio.GUI.ISmartNavigationBar CreateNavigationBar(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow codeWindow);

	bool IsSameFile(string first, string second);

	GalleRio.IntelliSense.IEditorBarManager GetBarManager(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view);

	/// <summary>
	/// Reports two values through out parameters instead of a return value.
	/// </summary>
	void GetWindowState(out int state, out bool visible);

	void Refresh();

	object ReadOption(string name);

	void StoreTasks(string path, Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection[] tasks);

	void SetDebugMode(bool enabled);

	void Register(IViewOptions options);
}
