using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface IEditorHost
{
	ILanguageService LanguageService { get; }
	object GetService(Type a);
	bool IsDebugging { get; }
	object GetData(string a);
	void SetPreferences(ViewState a);
	void OnIdle(bool a);
	/// <summary>
	/// The defaults c = true and a = false are compiled into each caller, so changing them here
	/// affects only code that is rebuilt.
	/// </summary>
	CppProjectEngine.Interfaces.IOpenedSourceFileEditor OpenSourceFileEditor(string d, ZalmeZa.Editor.Coordinates.SourceRange b, bool c = true, bool a = false);
	bool IsKeyMessage(IntPtr a);
	IFileSystemWatcher Clipboard { get; }
	IEditorSettingsHost Settings { get; }
	string GetLineText(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines a);
	void SetCommentTasks(string a, CppProjectEngine.Interfaces.CommentBasedTaskCollection[] b);
	CppProjectEngine.Interfaces.ILanguageServiceImageList ImageList { get; }
	SourceFileInfo[] Documents { get; }
	IStatusCallback Selection { get; }
	EditorPreferences Preferences { get; }
}
