using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface IRefreshable
{
	void Refresh();
}
/// <summary>
/// Each value is one bit, one hex digit apart: Read 0x1, Write 0x10, Execute 0x100, Hidden 0x1000,
/// Compressed 0x10000, Archive 0x100000. There is no zero member, so an empty set has no name.
/// </summary>
public enum ScanOptions
{
	Compressed = 65536,
	Write = 16,
	Hidden = 4096,
	Read = 1,
	Execute = 256,
	Archive = 1048576,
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
public enum ItemKind
{
	None,
	File,
	Folder,
	Project,
	Solution,
	Reference
}
internal interface ISourceScanner
{
	void Reset();
	bool Scan(DebugStateContext c, IScanContext a, DebugSessionState b);

	void Pause();

	void Resume();
}
public enum TokenKind
{
	/// <summary>
	/// Unknown, Keyword and Identifier take their values from the aliases declared at the end (0,
	/// 1, 2). C# allows this forward reference, and changing an alias renumbers its partner too.
	/// </summary>
	Unknown = Unknown2,
	Keyword = Keyword2,
	Identifier = Identifier2,
	Number = 3,
	String = 4,
	Char = 5,
	Comment = 6,
	Operator = 7,
	Punctuation = 8,
	Preprocessor = 9,
	Whitespace = 10,
	Literal = 11,
	Attribute = 12,
	Directive = 13,
	Label = 14,
	Macro = 15,
	Type = 16,
	Namespace = 17,
	Variable = 18,
	Method = 19,
	Property = 20,
	Event = 21,
	Constant = 22,
	Error = 23,
	Warning = 24,
	Note = 25,
	EndOfLine = 26,
	/// <summary>
	/// Namespace2 shares 17 with Namespace, so ToString and Enum.GetName may return either name. A
	/// switch cannot list both as separate cases.
	/// </summary>
	Namespace2 = 17,
	/// <summary>
	/// Like the two aliases after it, this duplicates a value declared above, so parsing or
	/// printing can yield either name of the pair.
	/// </summary>
	Unknown2 = 0,
	Keyword2 = 1,
	Identifier2 = 2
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
/// <summary>
/// Each value is an HRESULT written in decimal, and its name carries the hex form. For example,
/// E_80040001 = 2147745793 = 0x80040001 and S_40004 = 262148 = 0x40004. The underlying type is uint
/// because every E_ value exceeds int.MaxValue (2147483647). Comparing with an int HRESULT needs
/// unchecked((int)code), which is negative for every E_ member.
/// </summary>
internal enum ErrorCode : uint
{
	/// <summary>
	/// S_ members have the top severity bit clear, so COM treats them as success codes. E_ members
	/// have it set and count as failures.
	/// </summary>
	S_40004 = 262148u,
	S_40005 = 262149u,
	S_400B0 = 262320u,
	S_400B5 = 262325u,
	S_400C0 = 262336u,
	S_400C1 = 262337u,
	S_40106 = 262406u,
	S_40120 = 262432u,
	S_40121 = 262433u,
	S_40125 = 262437u,
	S_40146 = 262470u,
	S_40150 = 262480u,
	S_40151 = 262481u,
	S_40531 = 263473u,
	S_40541 = 263489u,
	S_40551 = 263505u,
	S_40561 = 263521u,
	S_40571 = 263537u,
	S_40591 = 263569u,
	S_40B02 = 264962u,
	E_80040001 = 2147745793u,
	E_80040002 = 2147745794u,
	E_80040003 = 2147745795u,
	E_80040005 = 2147745797u,
	E_80040006 = 2147745798u,
	E_80040007 = 2147745799u,
	E_80040008 = 2147745800u,
	E_80040009 = 2147745801u,
	E_8004000A = 2147745802u,
	E_8004000B = 2147745803u,
	E_8004000C = 2147745804u,
	E_8004000D = 2147745805u,
	E_8004000E = 2147745806u,
	E_80040010 = 2147745808u,
	E_80040016 = 2147745814u,
	E_80040017 = 2147745815u,
	E_80040018 = 2147745816u,
	E_80040019 = 2147745817u,
	E_8004001A = 2147745818u,
	E_80040020 = 2147745824u,
	E_80040021 = 2147745825u,
	E_80040022 = 2147745826u,
	E_80040023 = 2147745827u,
	E_80040024 = 2147745828u,
	E_80040025 = 2147745829u,
	E_80040026 = 2147745830u,
	E_80040027 = 2147745831u,
	E_80040028 = 2147745832u,
	E_80040029 = 2147745833u,
	E_8004002A = 2147745834u,
	E_8004002B = 2147745835u,
	E_8004002C = 2147745836u,
	E_8004002D = 2147745837u,
	E_8004002E = 2147745838u,
	E_8004002F = 2147745839u,
	E_80040030 = 2147745840u,
	E_80040031 = 2147745841u,
	E_80040032 = 2147745842u,
	E_80040033 = 2147745843u,
	E_80040034 = 2147745844u,
	E_80040035 = 2147745845u,
	E_80040036 = 2147745846u,
	E_80040037 = 2147745847u,
	E_80040038 = 2147745848u,
	E_80040039 = 2147745849u,
	E_80040040 = 2147745856u,
	E_80040041 = 2147745857u,
	E_80040042 = 2147745858u,
	E_80040043 = 2147745859u,
	E_80040060 = 2147745888u,
	E_80040070 = 2147745904u,
	E_80040071 = 2147745905u,
	E_80040072 = 2147745906u,
	E_80040075 = 2147745909u,
	E_80040080 = 2147745920u,
	E_80040090 = 2147745936u,
	E_800400A0 = 2147745952u,
	E_800400B1 = 2147745969u,
	E_800400B3 = 2147745971u,
	E_800400B4 = 2147745972u,
	E_800400C2 = 2147745986u,
	E_800400C3 = 2147745987u,
	E_800400D0 = 2147746000u,
	E_800400E0 = 2147746016u,
	E_800400F0 = 2147746032u,
	E_80040100 = 2147746048u,
	E_80040101 = 2147746049u,
	E_80040102 = 2147746050u,
	E_80040103 = 2147746051u,
	E_80040104 = 2147746052u,
	E_80040105 = 2147746053u,
	E_80040107 = 2147746055u,
	E_80040108 = 2147746056u,
	E_80040109 = 2147746057u,
	E_8004010A = 2147746058u,
	E_8004010B = 2147746059u,
	E_8004010C = 2147746060u,
	E_80040110 = 2147746064u,
	E_80040111 = 2147746065u,
	E_80040121 = 2147746081u,
	E_80040125 = 2147746085u,
	E_80040126 = 2147746086u,
	E_80040127 = 2147746087u,
	E_80040128 = 2147746088u,
	E_80040129 = 2147746089u,
	E_80040130 = 2147746096u,
	E_80040135 = 2147746101u,
	E_80040136 = 2147746102u,
	E_80040137 = 2147746103u,
	E_80040138 = 2147746104u,
	E_80040139 = 2147746105u,
	E_8004013A = 2147746106u,
	E_8004013B = 2147746107u,
	E_8004013C = 2147746108u,
	E_80040140 = 2147746112u,
	E_80040141 = 2147746113u,
	E_80040142 = 2147746114u,
	E_80040143 = 2147746115u,
	E_80040145 = 2147746117u,
	E_80040201 = 2147746305u,
	E_80040202 = 2147746306u,
	E_80040203 = 2147746307u,
	E_80040204 = 2147746308u,
	E_80040205 = 2147746309u,
	E_80040206 = 2147746310u,
	E_80040207 = 2147746311u,
	E_80040208 = 2147746312u,
	E_80040209 = 2147746313u,
	E_8004020A = 2147746314u,
	E_8004020B = 2147746315u,
	E_8004020C = 2147746316u,
	E_8004020D = 2147746317u,
	E_8004020E = 2147746318u,
	E_8004020F = 2147746319u,
	E_80040210 = 2147746320u,
	E_80040211 = 2147746321u,
	E_80040212 = 2147746322u,
	E_80040215 = 2147746325u,
	E_80040216 = 2147746326u,
	E_80040217 = 2147746327u,
	E_80040218 = 2147746328u,
	E_80040219 = 2147746329u,
	E_8004021B = 2147746331u,
	E_8004021C = 2147746332u,
	E_8004021D = 2147746333u,
	E_8004021E = 2147746334u,
	E_8004021F = 2147746335u,
	E_80040220 = 2147746336u,
	E_80040221 = 2147746337u,
	E_80040222 = 2147746338u,
	E_80040223 = 2147746339u,
	E_80040224 = 2147746340u,
	E_80040225 = 2147746341u,
	E_80040227 = 2147746343u,
	E_80040401 = 2147746817u,
	E_80040402 = 2147746818u,
	E_80040403 = 2147746819u,
	E_80040404 = 2147746820u,
	E_80040405 = 2147746821u,
	E_80040406 = 2147746822u,
	E_80040407 = 2147746823u,
	E_80040408 = 2147746824u,
	E_80040501 = 2147747073u,
	E_80040511 = 2147747089u,
	E_80040521 = 2147747105u,
	E_80040522 = 2147747106u,
	E_80040523 = 2147747107u,
	E_80040561 = 2147747169u,
	E_80040581 = 2147747201u,
	E_800405A1 = 2147747233u,
	E_800405A2 = 2147747234u,
	E_800405A3 = 2147747235u,
	E_800405A4 = 2147747236u,
	E_800405A5 = 2147747237u,
	E_800405A6 = 2147747238u,
	E_800405A7 = 2147747239u,
	E_800405A8 = 2147747240u,
	E_800405A9 = 2147747241u,
	E_800405AA = 2147747242u,
	E_800405AB = 2147747243u,
	E_800405B0 = 2147747248u,
	E_80040700 = 2147747584u,
	E_80040701 = 2147747585u,
	E_80040702 = 2147747586u,
	E_80040703 = 2147747587u,
	E_80040704 = 2147747588u,
	E_80040705 = 2147747589u,
	E_80040706 = 2147747590u,
	E_80040707 = 2147747591u,
	E_80040708 = 2147747592u,
	E_80040709 = 2147747593u,
	E_8004070A = 2147747594u,
	E_8004070B = 2147747595u,
	E_8004070C = 2147747596u,
	E_8004070D = 2147747597u,
	E_8004070E = 2147747598u,
	E_8004070F = 2147747599u,
	E_80040750 = 2147747664u,
	E_80040751 = 2147747665u,
	E_80040752 = 2147747666u,
	E_80040755 = 2147747669u,
	E_80040756 = 2147747670u,
	E_80040757 = 2147747671u,
	E_80040758 = 2147747672u,
	E_80040759 = 2147747673u,
	E_8004075A = 2147747674u,
	E_8004075B = 2147747675u,
	E_8004075C = 2147747676u,
	E_8004075D = 2147747677u,
	E_8004075E = 2147747678u,
	E_8004075F = 2147747679u,
	E_80040760 = 2147747680u,
	E_80040800 = 2147747840u,
	E_80040801 = 2147747841u,
	E_80040802 = 2147747842u,
	E_80040803 = 2147747843u,
	E_80040901 = 2147748097u,
	E_80040910 = 2147748112u,
	E_80040911 = 2147748113u,
	E_80040912 = 2147748114u,
	E_80040913 = 2147748115u,
	E_80040914 = 2147748116u,
	E_80040920 = 2147748128u,
	E_80040921 = 2147748129u,
	E_80040922 = 2147748130u,
	E_80040923 = 2147748131u,
	E_80040924 = 2147748132u,
	E_80040A00 = 2147748352u,
	E_80040A01 = 2147748353u,
	E_80040A02 = 2147748354u,
	E_80040A03 = 2147748355u,
	E_80040A04 = 2147748356u,
	E_80040A05 = 2147748357u,
	E_80040A06 = 2147748358u,
	E_80040A07 = 2147748359u,
	E_80040A08 = 2147748360u,
	E_80040B00 = 2147748608u,
	E_80040B01 = 2147748609u,
	E_80040BAD = 2147748781u,
	E_80040C00 = 2147748864u,
	E_80040C01 = 2147748865u,
}
internal interface ICoordinateResolver
{
	ISourceLocation ResolveCoordinates(Microsoft.VisualStudio.TextManager.Interop.IVsTextView a, ZalmeZa.Editor.Coordinates.SourceCoordinates b);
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
public enum ItemFlags
{
	/// <summary>
	/// None is -1, with all bits set, so a mask test such as (flags &amp; Enabled) != 0 is true for
	/// None. Test for None by equality. The other values are single bits, but the type has no
	/// [Flags], so combinations print as plain numbers.
	/// </summary>
	None = -1, Visible = 1, Enabled = 2, Selected = 4, ReadOnly = 8, Modified = 16, Hidden = 32, Locked = 64, Expanded = 128, Pinned = 256, Temporary = 512, Deleted = 1024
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
