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
public enum BuildState
{
	/// <summary>
	/// Numbering starts at 1, so default(BuildState) is 0 and is not Idle. An unset field reads as
	/// no named state. The rest follow as Queued 2, Running 3, Succeeded 4, Failed 5.
	/// </summary>
	Idle = 1,
	Queued,
	Running,
	Succeeded,
	Failed
}
/// <summary>
/// A delegate's default parameter applies only when it is invoked through this type, where a
/// omitted means true.
/// </summary>
public delegate void ErrorHandler2(Exception b, bool a = true);
/// <summary>
/// As with PropertyInfo, field order is the native layout, and the BStr attribute covers all four
/// strings.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ItemInfo
{
	public ItemFlags Flags;
	public uint Index, Size, Handle;
	[MarshalAs(UnmanagedType.BStr)]
	public string Name, Caption, Path, Description;
	public uint State;
	public ItemKind Kind;
}
internal interface ISourceScanner
{
	void Reset();
	bool Scan(DebugStateContext c, IScanContext a, DebugSessionState b);

	void Pause();

	void Resume();
}
public enum ViewMode
{
	Hidden, Compact, Expanded
}
public interface IProjectResolver
{
	VisualGDB.Interfaces.Plugins.IVCProject ResolveProject(EnvDTE.Solution a, EnvDTE.Project b);
}

internal interface ILanguageService : IDisposable, ILanguageHost
{
	IParser Parser { get; }
	bool ShouldCancelParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper a);
	CommentDelimiters Commenter { get; }
	ColorableItemDefinition[] ColorableItems { get; }
	ITokenizer GetTokenizer();
	string Name { get; }
	string FormatFilterList { get; }
	IDisposable SuppressTopLevelBarChanges();
	ISourceFileHandler CreateSourceFileExtension(SourceFileInfo a);
	IDebugLogger DebugLogger { get; }
	bool SupportsExtendedCompletionInterfaces { get; }
	void OnWrapperAttached(IWrapperHost a);
	ImageEnumValue[] ExtraImageEnumsForImageList { get; }
	bool SupportAutoBracesAroundSelection { get; }
	IImageListProvider ImageListProvider { get; }
	ICodeMapBackend CodeMapBackend { get; }
	bool SupportsSecondaryParsingThread { get; }
	ReparseSettings AdaptiveReparseSettings { get; }
}
internal enum ReparseFlags
{
	/// <summary>
	/// None is 1 rather than 0. A default or zeroed ReparseFlags is therefore no named member, and
	/// None occupies a bit that can be combined with the others.
	/// </summary>
	None = 1, Immediate = 2, Deferred = 4, Full = 8
}
public interface IValueProvider
{
	object GetValue();
}

/// <summary>
/// The Guid identifies this interface to COM. Because it is IUnknown-based, native callers bind to
/// methods by vtable slot in declaration order. Renaming is harmless, but reordering, inserting or
/// changing the Guid breaks existing callers.
/// </summary>
[ComVisible(true), Guid("8590DD4C-BF52-4AEF-8348-E0DAC9C65268"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDebugPropertyEnumerator
{
	/// <summary>
	/// PreserveSig returns the HRESULT as int instead of turning failures into exceptions, so
	/// callers must check the result themselves.
	/// </summary>
	[PreserveSig]
	int GetPropertyInfo(uint a, out PropertyInfo b);
	[PreserveSig]
	int GetCount(out uint a);
	[PreserveSig]
	int Skip(uint a);
	[PreserveSig]
	int Reset();
	/// <summary>
	/// String parameters on COM interfaces marshal as BSTR by default. The out value is allocated
	/// by the callee and freed by the marshaler.
	/// </summary>
	[PreserveSig]
	int GetDisplayName(out string a);
	[PreserveSig]
	int SetDisplayName(string a);
}
internal interface IStatusSource : IDataSource
{
	void Refresh();
	SourceKind Owner { get; }
	event EventHandler StatusChanged;
}
/// <summary>
/// Sequential layout makes field order the native layout, including padding before the 8-byte
/// Address. Reordering fields or changing their types breaks native readers.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct PropertyInfo
{
	public ItemFlags Flags;
	public uint Line, Column, Length;
	/// <summary>
	/// The MarshalAs applies to all four strings in this declaration, so each one crosses as a
	/// BSTR.
	/// </summary>
	[MarshalAs(UnmanagedType.BStr)]
	public string Name, Value, Type, Category;
	public uint Attributes;
	public ItemKind Kind;
	public ulong Address;
	public uint Size;
	public int Depth;
}
/// <summary>
/// Whole (3) numerically equals Backward | Wrap. With no [Flags], these are single modes, not
/// combinable bits.
/// </summary>
public enum SearchMode
{
	Forward = 0,
	Backward = 1,
	Wrap = 2,
	Whole = 3,
}
internal enum SourceKind
{
	None, File, Buffer
}
public struct EditorPreferences
{
	public bool ShowTabs;
	public int TabSize;
	public int IndentSize;
}
public interface ISourceFileHandler : IDisposable
{
	void Initialize(SourceHandle c, ZalmeZa.Editor.Coordinates.IMarkupSink b, IErrorSink a);

	void Attach(CppProjectEngine.Interfaces.ISourceFileEditorWithSnippets a, char b);

	void Detach(SourceHandle c, char b, ref bool a);
	bool IsReady { get; }
	int GetLineCount(SourceHandle b, ZalmeZa.Editor.Coordinates.IEditContext a);
	int GetLineLength(SourceHandle d, ZalmeZa.Editor.Coordinates.IEditContext c, uint b, IntPtr a, IntPtr e);
	void SetLine(SourceHandle b, int a);
	Token FindToken(ILineSource b, string a);
	string[] GetText(SourceHandle a, ZalmeZa.Editor.Coordinates.SourceCoordinates b, int c);
	ZalmeZa.Editor.Coordinates.SourceRange GetRange(SourceHandle b, ZalmeZa.Editor.Coordinates.SourceCoordinates a);
	string GetWord(SourceHandle c, int b, out string a);
	IEnumerable<ScopeTag> GetTokens(SourceHandle c, ZalmeZa.Editor.Coordinates.SourceRange d, SearchOptions a, out ZalmeZa.Editor.Coordinates.SourceRange? b);
	IVariableScope Tokenizer { get; }
	ITextRegion Host { get; }
	ITokenInfo GetSnippet(ITokenKey a);
	bool CanSearch(SearchMode b, SourceHandle a);
	void Search(SearchMode b, SourceHandle a, IStatusCallback c);
	void SaveState(SourceHandle a, out object b);
	void RestoreState(SourceHandle b, object a);
	bool Contains(System.Drawing.Point b, System.Threading.ThreadStart a);
	bool TryInsert(CppProjectEngine.Interfaces.ISourceFileEditorWithSnippets c, ref Microsoft.VisualStudio.TextManager.Interop.TextSpan b, bool a);
	Guid Id { get; }
	CppProjectEngine.Interfaces.IFileEncodingManager EncodingManager { set; }
	bool IsDirty { get; }
	ISettingsItem Settings { get; }
}
internal interface IExpressionLanguageService : ILanguageService, IDisposable, ILanguageHost
{
	bool TryGetFullExpression(string a, int d, out int c, out int b);
}
public enum ExportFormat
{
	/// <summary>
	/// Rtf takes 3 implicitly from Html = 2. Zero is no member, so default(ExportFormat) matches no
	/// format.
	/// </summary>
	Text = 1, Html = 2, Rtf, Xml = 4, Json = 5
}
internal interface IVCProjectFiles : IProjectItem, IProjectBase
{
	System.Collections.Generic.IEnumerable<Microsoft.VisualStudio.VCProjectEngine.VCFile> Files { get; }
	Microsoft.VisualStudio.VCProjectEngine.VCProject Project { get; }
	IDisposable EnumerateFiles();
}
internal interface IDirtyTracker
{
	bool IsDirty { get; set; }
}
[Flags]
public enum ExpansionFlags
{
	/// <summary>
	/// Recursive (2) can be set without Expanded (1). Nothing in the type ties them together.
	/// </summary>
	None = 0,
	Expanded = 1,
	Recursive = 2,
}
public interface ISettingsApplier
{
	void Apply(VisualGDB.VisualGDBProjectSettings2 a);
}
internal interface ISuggestionLanguageService : ILanguageService, IDisposable, ILanguageHost
{
	IPresenterFactory CustomSuggestionPresenterFactory { get; }
	void BindSessionParametersToPersistentSettings(SessionParameters a);
}
public interface IHostBindable : IEditorClient
{
	ILanguageHost Host { set; }
}
internal delegate void DebugEngineHandler(VisualGDB.GDBDebugEngine a);
/// <summary>
/// This Guid is the IID of the standard COM IMessageFilter, whose three methods it mirrors in
/// order. COM calls them by slot, so order and int returns must stay as declared.
/// </summary>
[ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IIncomingCallFilter
{
	[PreserveSig]
	int HandleIncomingCall(int c, IntPtr b, int d, IntPtr a);
	/// <summary>
	/// The returned int steers COM: -1 cancels the call, 0 to 99 retries at once, and 100 or more
	/// waits that many milliseconds before retrying.
	/// </summary>
	[PreserveSig]
	int RetryRejectedCall(IntPtr b, int a, int c);
	[PreserveSig]
	int MessagePending(IntPtr b, int a, int c);
}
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
/// <summary>
/// IgnoreErrors | Strict (3) is representable, and nothing here keeps the two apart.
/// </summary>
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
/// <summary>
/// Values are single bits, so they combine with |. Without [Flags], combinations print as numbers.
/// None = 0 is declared last, but declaration order does not affect values.
/// </summary>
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
[ComVisible(true), Guid("8FD7F3BB-C09E-4c0c-830F-114FFA8BF4F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IItemInfoProvider
{
	[PreserveSig]
	int GetItemInfo(uint b, out ItemInfo a);
}
public interface IParseContext
{
	ILexerScope Tokens { get; }
	void SetPosition(int a);
	IDocumentSource Source { get; }
	IScanner2 Scanner { get; }
	ISettingsItem Buffer { get; }
	Dravidor.LanguageServices.Interfaces.ParseReasonWrapper Reason { get; }
	IReparseAdvisor Settings { get; }
}
internal interface ICodeSenseSettings : IDisposable
{
	void SetCompilerFlagChunks(Dravidor.ProjectSystems.CodeModel.Reconstructed.CompilerFlagChunkForCodeSense a, Dravidor.ProjectSystems.CodeModel.Reconstructed.CompilerFlagChunkForCodeSense b);
	void SetPreprocessorDefines(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, ValueKind>> a);
	void SetCompilerFlag(string a, bool b);
	void RemoveCompilerFlag(string a);
	string[] IncludePaths { get; }
	void SetIncludePath(string a, bool b);
	string Name { get; }
	void SetIncludePaths(System.Collections.Generic.List<string> a);
	System.Collections.Generic.List<string> GetIncludePaths();
	bool IsEnabled { get; }
	void Reset();
	bool ApplyProfile(CppProjectEngine.Interfaces.PerProjectCodeSenseSettings a);
	bool HasFlag(string a);
	ISettingsItem[] Profiles { get; }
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
public interface IExtendedTokenizer : ITokenizer
{
	IEnumerable<Token> TokenizeLineEx(ILineSource a, int e, string d, ref int b, ISourceFileHandler f, bool c);
}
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
public interface ILineSource
{
	object Owner { get; }
	string GetText();
	int LineCount { get; }
	string GetRangeText(ZalmeZa.Editor.Coordinates.SourceRange a);
	int GetLineLength(int a);
}
internal interface IDataSource
{
	SourceKind Kind { get; }
	object[] Items { get; }
	object Value { get; set; }
	event EventHandler Changed;
}
public enum ChangeKind
{
	None = 0, Added = 1, Removed = 2, Modified = 3, Renamed = 4, Moved = 5
}
namespace Microsoft.VisualStudio.Designer.Interfaces
{
	/// <summary>
	/// TypeIdentifier marks an embedded interop type. The runtime matches it to other copies by
	/// Guid and member layout, so its members must match the real interface exactly.
	/// </summary>
	[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("74946810-37A0-11D2-A273-00C04F8EF4FF")]
	[global::System.Runtime.InteropServices.TypeIdentifier]
	public interface IVSMDPropertyBrowser
	{
		[return: MarshalAs(UnmanagedType.Interface)]
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		IVSMDPropertyGrid CreatePropertyGrid();
	}

	/// <summary>
	/// Members map to vtable slots in declaration order, with each property's accessors counted in
	/// place. Reordering or removing members shifts every later slot.
	/// </summary>
	[Guid("74946837-37A0-11D2-A273-00C04F8EF4FF")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComImport]
	[global::System.Runtime.InteropServices.TypeIdentifier]
	public interface IVSMDPropertyGrid
	{
		[DispId(1610678273)]
		int SelectedCount
		{
			[MethodImplAttribute(MethodImplOptions.InternalCall)]
			get;
		}
		[DispId(1610678274)]
		_PROPERTYGRIDSORT PropertySort
		{
			[MethodImplAttribute(MethodImplOptions.InternalCall)]
			get;
			[MethodImplAttribute(MethodImplOptions.InternalCall)]
			[param: In]
			 set;
		}

		/// <summary>
		/// This Dispose is a COM method slot, not IDisposable, so a using statement will not call
		/// it.
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		void Dispose();

		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		void Refresh();

		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		void SetOption([In] _PROPERTYGRIDOPTION Option, [MarshalAs(UnmanagedType.Struct), In] Object pValue);

		[MethodImplAttribute(MethodImplOptions.InternalCall)]
		void SetSelectedObjects(int c, [In] int ppObjs);
	}
}
