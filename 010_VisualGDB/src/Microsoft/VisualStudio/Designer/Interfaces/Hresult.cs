/*
 * Declares shared contracts and data shapes with no logic of their own: interfaces for refreshing,
 * dirty tracking, project and build events, settings application, project resolution and
 * line-based text access, plus enums and small structs for view, parse, export, marker and editor
 * state. One interface is a COM import whose methods return raw int result codes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface IRefreshable
{
	void Refresh();
}
public interface IProjectEvents
{
	event Action<Microsoft.VisualStudio.Shell.Interop.IVsHierarchy, bool> HierarchyClosed;

	event Action<Microsoft.VisualStudio.Shell.Interop.IVsHierarchy, bool> HierarchyOpened;

	event Action BuildStarted;

	event Action BuildFinished;
}
/// <summary>
/// Invoking this delegate without its second argument passes true for it.
/// </summary>
public delegate void ErrorHandler2(Exception b, bool a = true);
public enum ViewMode
{
	Hidden, Compact, Expanded
}
public interface IProjectResolver
{
	VisualGDB.Interfaces.Plugins.IVCProject ResolveProject(EnvDTE.Solution solution, EnvDTE.Project project);
}

internal enum ReparseFlags
{
	None = 1, Immediate = 2, Deferred = 4, Full = 8
}
public interface IValueProvider
{
	object GetValue();
}

public struct EditorPreferences
{
	public bool InsertTabs;
	public int TabSize;
	public int IndentSize;
}
public enum ExportFormat
{
	/// <summary>
	/// Rtf has no explicit value, so it takes 3, one more than Html.
	/// </summary>
	Text = 1, Html = 2, Rtf, Xml = 4, Json = 5
}
internal interface IDirtyTracker
{
	bool IsDirty { get; set; }
}
[Flags]
public enum ExpansionFlags
{
	/// <summary>
	/// Members are bit values, so Expanded | Recursive gives 3.
	/// </summary>
	None = 0,
	Expanded = 1,
	Recursive = 2,
}
public interface ISettingsApplier
{
	void Apply(VisualGDB.VisualGDBProjectSettings2 settings);
}
[ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IIncomingCallFilter
{
	/// <summary>
	/// With PreserveSig, each method returns its int result code directly to the caller rather than
	/// having a failure code raised as an exception.
	/// </summary>
	[PreserveSig]
	int HandleIncomingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
	[PreserveSig]
	int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
	[PreserveSig]
	int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
}
/// <summary>
/// Sequential layout keeps the fields in declaration order when the struct is marshalled.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CommentDelimiters
{
	public string LineStart, BlockStart, BlockEnd;
	public bool Enabled;
}
internal interface IRefreshableContainer
{
	IRefreshable[] Items { get; }

}
[Flags]
public enum ParseOptions
{
	None = 0,
	IgnoreErrors = 1,
	Strict = 2
}
[StructLayout(LayoutKind.Sequential)]
public struct ViewState
{
	public bool IsVisible, IsActive, IsDirty;
}
internal enum MarkerFlags
{
	Error = 1,
	Warning = 2,
	Bookmark = 4,
	Breakpoint = 8,
	Information = 16,
	Task = 32,
	Hidden = 64,
	None = 0,
}
public enum WindowMessage
{
	Value259 = 259,
	Value260 = 260,
	Value262 = 262,
	Value263 = 263,
	Value265 = 265,
	Value272 = 272,
	Value276 = 276,
	Value279 = 279,
	Value289 = 289,
	Value290 = 290,
	Value291 = 291,
	Value293 = 293,
	Value296 = 296,
	Value299 = 299,
	Value301 = 301,
	Value516 = 516,
	Value530 = 530,
	Value531 = 531,
}
public interface ILineSource
{
	object Owner { get; }
	string GetText();
	int LineCount { get; }
	string GetRangeText(ZalmeZa.Editor.Coordinates.SourceRange range);
	int GetLineLength(int line);
}
