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


/// <summary>
/// Supplies the UI element for a code annotation lazily. The element starts as a "loading..."
/// label, and the real text is pushed in later through the label sink that is registered here.
/// </summary>
internal class LazyCodeAnnotation : VisualGDB.Backend.Annotations.Public.ICodeAnnotation
{
	private readonly CodeJumpsController.SearchTarget target;

	private readonly CodeSenseBackend backend;

	private readonly int inTypePriority;

	private readonly int sortOrder;

	private readonly object typeKey = typeof(LazyCodeAnnotation);

	private readonly double initialHeight = 13.0;

	public object TypeKey => typeKey;

	public int InTypePriority => inTypePriority;

	public int SortOrder => sortOrder;

	public double InitialHeight => initialHeight;

	public LazyCodeAnnotation(CodeSenseBackend backend, CodeJumpsController.SearchTarget target)
	{
		this.backend = backend;
		this.target = target;
	}

	/// <summary>
	/// Each call builds a fresh label and registers it with the controller, so every created
	/// element gets its own content update. Registration happens before the element is returned, so
	/// content that is already known can reach it at once.
	/// </summary>
	public System.Windows.FrameworkElement CreateInstance()
	{
		LoadingAnnotationLabel label = new LoadingAnnotationLabel(backend, target);
		backend.Plugin.r.RegisterLabel(backend, target, label);
		return label.Label;
	}
}
/// <summary>
/// Bridges the controller's label sink to a visible annotation label. The label text stays
/// "loading..." until ShowLabel is called.
/// </summary>
internal class LoadingAnnotationLabel : CodeJumpsController.ILabelSink
{
	public readonly CodeAnnotationLabel Label;

	private readonly CodeSenseBackend backend;

	private readonly CodeJumpsController.SearchTarget target;

	public event EventHandler Changed;

	public LoadingAnnotationLabel(CodeSenseBackend backend, CodeJumpsController.SearchTarget target)
	{
		this.backend = backend;
		this.target = target;
		// AlwaysRecreatePopupContent makes the label call CreatePopupContent on every popup
		// opening. Each opening therefore asks the controller again, instead of reusing a popup
		// built from older data.
		Label = new CodeAnnotationLabel("loading...", CreatePopupContent)
		{
			AlwaysRecreatePopupContent = true
		};
		// Disposing the label raises Changed, which lets whoever holds this sink find out that the
		// element is gone.
		Label.Disposed += OnLabelDisposed;
	}

	private object CreatePopupContent()
	{
		return backend.Plugin.r.ShowPopup(backend, target, null);
	}

	/// <summary>
	/// Changed is raised only here, so listeners see it only on disposal and never on content
	/// updates.
	/// </summary>
	private void OnLabelDisposed()
	{
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public void ShowLabel(CodeJumpsController.LabelContent content)
	{
		// A null text still replaces the "loading..." placeholder, so the label never stays in the
		// loading state after content arrives.
		Label.Label = (content.Text ?? "loaded");
	}
}
/// <summary>
/// A 32-bit FNV-1a hash over the UTF-16 code units of a string.
/// </summary>
internal sealed class Fnv1aHasher
{
	/// <summary>
	/// A null string hashes to 0. An empty string hashes to the offset basis 2166136261, so null
	/// and empty give different results.
	/// </summary>
	internal static uint ComputeHash(string text)
	{
		uint hash = 0u;
		if (text != null)
		{
			hash = 2166136261u;
			for (int i = 0; i < text.Length; i++)
			{
				// Each whole 16-bit char is XORed in, not its individual bytes. For non-ASCII text
				// this gives a different value than byte-wise FNV-1a over an encoded form. The
				// multiply wraps modulo 2^32 in the default unchecked context.
				hash = (text[i] ^ hash) * 16777619u;
			}
		}
		return hash;
	}
}
public class CompletionEntry
{
	public string Text;

	public string Description;

	public int ImageIndex;

	public string Title;
}
/// <summary>
/// Completion source backed by a plain list. It does no filtering, matching or committing of its
/// own, and derived classes override the members they need.
/// </summary>
public class ListCompletionSource2 : ICompletionSource
{
	protected List<CompletionEntry> entries;

	/// <summary>
	/// The entries list is not copied, so later changes the caller makes to that list show up here.
	/// A null list makes Count throw.
	/// </summary>
	public virtual int Count => entries.Count;

	public ListCompletionSource2(List<CompletionEntry> entries)
	{
		this.entries = entries;
	}

	/// <summary>
	/// An out-of-range index yields an empty string rather than throwing. GetTitle and
	/// GetDescription follow the same rule, and GetImageIndex returns -1.
	/// </summary>
	public virtual string GetDisplayText(int index)
	{
		if (index >= 0 && index < entries.Count)
		{
			return entries[index].Text;
		}
		return string.Empty;
	}

	public virtual int GetImageIndex(int index)
	{
		if (index >= 0 && index < entries.Count)
		{
			return entries[index].ImageIndex;
		}
		return -1;
	}

	public virtual string GetTitle(int index)
	{
		if (index >= 0 && index < entries.Count)
		{
			return entries[index].Title;
		}
		return string.Empty;
	}

	public virtual string GetDescription(int index)
	{
		if (index >= 0 && index < entries.Count)
		{
			return entries[index].Description;
		}
		return string.Empty;
	}

	/// <summary>
	/// Always reports no match, with index 0 and isUnique false. This is consistent with
	/// SupportsFiltering being false.
	/// </summary>
	public virtual bool TryMatch(string text, out int index, out bool isUnique)
	{
		index = 0;
		isUnique = false;
		return false;
	}

	public virtual bool SupportsFiltering => false;

	/// <summary>
	/// Derived classes must override this before a session can be created from the list.
	/// </summary>
	public virtual CompletionSession CreateSession(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet completionSet, System.Drawing.Point location, int position, System.Windows.Forms.ImageList imageList, bool autoComplete)
	{
		throw new NotSupportedException();
	}

	public virtual void Dispose()
	{
	}

	public virtual bool TryCommit(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, string text, int line, int column, char commitChar, out string result)
	{
		result = null;
		return false;
	}

	/// <summary>
	/// Returning null leaves the commit decision to the caller.
	/// </summary>
	public virtual bool? ShouldCommit(string text, int position, char ch)
	{
		return null;
	}

	public Descriptor GetDescriptor()
	{
		return default(Descriptor);
	}
}
/// <summary>
/// Describes a span of source text. Equality compares path, text, kind, span, order and stamp, and
/// ignores tag.
/// </summary>
public struct SourceSpanInfo
{
	public string filePath;

	public Microsoft.VisualStudio.TextManager.Interop.TextSpan span;

	public uint stamp;

	public int order;

	public string text;

	public SpanKind kind;

	public object tag;

	/// <summary>
	/// Hashes only kind, filePath, text and span, all of which Equals also compares, so equal
	/// values always get equal hashes. Null strings are skipped rather than hashed.
	/// </summary>
	public override int GetHashCode()
	{
		int hash = kind.GetHashCode();
		if (filePath != null)
		{
			hash ^= filePath.GetHashCode();
		}
		if (text != null)
		{
			hash ^= text.GetHashCode();
		}
		hash ^= span.GetHashCode();
		return hash;
	}

	public override bool Equals(object obj)
	{
		if (!(obj is SourceSpanInfo))
		{
			return false;
		}
		SourceSpanInfo other = (SourceSpanInfo)obj;
		// String comparison by value. Two null paths count as equal, and the same holds for text.
		if (other.filePath != filePath)
		{
			return false;
		}
		if (other.text != text)
		{
			return false;
		}
		if (other.kind != kind)
		{
			return false;
		}
		if (!other.span.Equals(span))
		{
			return false;
		}
		if (!other.order.Equals(order))
		{
			return false;
		}
		if (!other.stamp.Equals(stamp))
		{
			return false;
		}
		return true;
	}
}
public struct ParseContext
{
	public List<TextRange[]> groups;

	public List<SpanRecord> records;

	public SourceSpanInfo[] spans;

	public IBraceValidator validator;

	public ICompletionSourceFactory completionFactory;

	public IDefinitionLookup definitionLookup;

	public IReferenceResolver referenceResolver;

	public IBraceSession session;

	/// <summary>
	/// Picks up only the interfaces the provider actually implements. Any missing one stays null,
	/// so callers must check each one before using it.
	/// </summary>
	public ParseContext(object provider)
	{
		completionFactory = provider as ICompletionSourceFactory;
		definitionLookup = provider as IDefinitionLookup;
		referenceResolver = provider as IReferenceResolver;
		groups = null;
		records = null;
		session = null;
		spans = null;
		validator = null;
	}
	public class SpanRecord
	{
		public Microsoft.VisualStudio.TextManager.Interop.TextSpan span;

		public string text;

		public bool isOpen;

		public bool isClosed;

		/// <summary>
		/// Compares only text and span; isOpen and isClosed do not take part in equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is SpanRecord))
			{
				return false;
			}
			SpanRecord other = obj as SpanRecord;
			bool textEqual = false;
			bool spanEqual = false;
			// Returns false when exactly one side has null text. After this check, a null on the
			// other side means both are null.
			if (text == null != (other.text == null))
			{
				return false;
			}
			if (other.text == null)
			{
				textEqual = true;
			}
			else
			{
				textEqual = (text == other.text);
			}
			spanEqual = other.span.Equals(span);
			return textEqual && spanEqual;
		}
	}
	public struct FileReference
	{
		public string path;

		public TextRange position;

		public string name;

		/// <summary>
		/// A null position becomes an empty range, so position is never null after construction.
		/// </summary>
		public FileReference(string path, TextRange position = null, string name = null)
		{
			this.path = path;
			this.position = (position ?? new TextRange());
			try
			{
				// Path.GetFileName throws on paths with invalid characters in .NET Framework. Such
				// paths get the display name "???" instead of failing the constructor.
				this.name = (name ?? System.IO.Path.GetFileName(path));
			}
			catch
			{
				this.name = "???";
			}
		}
	}
	public enum TriggerKind
	{
		None2,
		Typed,
		Invoked,
		Backspace
	}
	public interface IScheduler
	{
		bool IsIdle
		{
			get;
		}

		void Schedule(double delay);
	}
	public struct BraceMatch
	{
		public SourceCoordinates location;

		public char openChar;

		public char closeChar;
	}
	public interface IReferenceResolver
	{
		FileReference ResolveReference(TriggerKind trigger, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, int line, int column, IScheduler scheduler);
	}
	public interface ICompletionSourceFactory
	{
		ICompletionSource CreateCompletionSource(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, int line, int column, ITextBuffer buffer);
	}
	public interface IDefinitionLookup
	{
		System.Collections.Generic.KeyValuePair<string, TextRange> FindDefinition(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, int line, int column);
	}
	public interface IBraceSession : System.IDisposable
	{
		ItemGroup[] entries
		{
			get;
		}

		BraceMatch brace
		{
			get;
		}

		int position
		{
			get;
		}

		bool TryMatchAt(int line, int column, string text);
	}
}
public class AnalysisRequest
{
	public ITextBuffer buffer;

	public int startLine;

	public int endLine;

	public int startColumn;

	public IEditSession analyzer;
}
public struct ColorItem
{
	public readonly string name;

	public readonly string group;

	public readonly ClassificationTone foregroundTone;

	public readonly ClassificationTone backgroundTone;

	public readonly System.Drawing.Color foregroundColor;

	public readonly System.Drawing.Color backgroundColor;

	public readonly SpanOptions options;

	public readonly string comment;

	public readonly string documentation;

	public ColorItem(string name, string group, ClassificationTone foregroundTone, ClassificationTone backgroundTone, System.Drawing.Color foregroundColor, System.Drawing.Color backgroundColor, SpanOptions options, string comment = null, string documentation = null, string reserved = null)
	{
		this.name = name;
		this.group = group;
		this.foregroundTone = foregroundTone;
		this.backgroundTone = backgroundTone;
		this.foregroundColor = foregroundColor;
		this.backgroundColor = backgroundColor;
		this.options = options;
		this.comment = comment;
		this.documentation = documentation;
	}

	/// <summary>
	/// The short form uses the name as the group as well, leaves both colours as Color.Empty and
	/// sets no span options. The reserved argument is not stored in either constructor.
	/// </summary>
	public ColorItem(string name, ClassificationTone foregroundTone, ClassificationTone backgroundTone, string comment = null, string reserved = null)
	{
		this.name = (group = name);
		this.foregroundTone = foregroundTone;
		this.backgroundTone = backgroundTone;
		foregroundColor = System.Drawing.Color.Empty;
		backgroundColor = System.Drawing.Color.Empty;
		options = SpanOptions.None;
		this.comment = comment;
		documentation = null;
	}
}
/// <summary>
/// Classifies one char for line-breaking. Only tab, CR and LF count as whitespace here.
/// </summary>
public struct CharState
{
	public bool breaksLine;

	public bool isNewline;

	public bool isWhitespace;

	public static bool IsWhitespaceOrNewline(char ch)
	{
		switch (ch)
		{
		case '\t':
		case '\n':
		case '\r':
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// When ignoreNewlines is true, CR and LF are not marked as newlines. They still break the line
	/// through the whitespace rule, because they count as whitespace.
	/// </summary>
	public static CharState Create(char ch, bool ignoreNewlines)
	{
		CharState result = new CharState
		{
			isWhitespace = IsWhitespaceOrNewline(ch)
		};
		if (!ignoreNewlines && (ch == '\r' || ch == '\n'))
		{
			result.isNewline = true;
			result.breaksLine = true;
		}
		else
		{
			result.breaksLine = result.isWhitespace;
		}
		return result;
	}
}
public class TextRange
{
	public int startColumn;

	public int endColumn;

	public int startLine;

	public int endLine;

	public TextRange()
	{
	}

	public TextRange(int line, int column)
	{
		startLine = (endLine = line);
		startColumn = (endColumn = column);
	}

	/// <summary>
	/// Collapses the range onto its start line. For example, a start column of 4 and a length of 3
	/// give an end column of 7.
	/// </summary>
	public void SetLength(int length)
	{
		endLine = startLine;
		endColumn = startColumn + length;
	}

	public override int GetHashCode()
	{
		// An XOR of all four fields. Equal ranges always hash alike, but ranges whose fields are
		// swapped also collide.
		return startColumn ^ endColumn ^ startLine ^ endLine;
	}

	public override bool Equals(object obj)
	{
		TextRange other = obj as TextRange;
		if (other == null)
		{
			return false;
		}
		return other.startLine == startLine && other.startColumn == startColumn && other.endLine == endLine && other.endColumn == endColumn;
	}
}
/// <summary>
/// Starts at 1, so default(OrdinalLevel) is 0 and matches no named member.
/// </summary>
public enum OrdinalLevel
{
	First = 1,
	Second,
	Third,
	Fourth,
	Fifth
}
public interface IVcProjectLocator
{
	GalleRio.IVCProject FindVcProject(EnvDTE.Solution solution, EnvDTE.Project project);
}
public struct SelectionState
{
	public bool isActive;

	public int start;

	public int end;

	public int anchor;
}
public interface IMemberProvider
{
	System.Collections.Generic.IEnumerable<ClassifiedToken> GetMembers(ISymbolSource source, string text, ref int position, IEditSession session);
}
public interface IProjectAnalyzer : IParseContextFactory
{
	bool IsReady
	{
		get;
	}

	ISmartTagSource Analyze(AnalysisRequest request);
}
internal interface ICodeSenseSession : System.IDisposable
{
	string[] Defines
	{
		get;
	}

	string ProjectFile
	{
		get;
	}

	bool IsValid
	{
		get;
	}

	void ReplaceFlagChunk(CompilerFlagChunkForCodeSense oldChunk, CompilerFlagChunkForCodeSense newChunk);

	void SetProjectFlags(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, CompilerFlagsForCodeSense>> flags);

	void SetIncludeFlag(string path, bool enabled);

	void RemoveFile(string path);

	void SetDefineFlag(string define, bool enabled);

	void AddFiles(System.Collections.Generic.List<string> files);

	void SetFileProperty(string path, string value);

	System.Collections.Generic.List<string> GetIncludePaths();

	bool ApplySettings(PerProjectCodeSenseSettings settings);

	void Refresh();
}
public struct ReplacementEdit
{
	public string newText;

	public SourceCoordinates location;

	public string oldText;
}
public interface ISymbolSource
{
	object Owner
	{
		get;
	}

	int Count
	{
		get;
	}

	string GetName();

	int GetItem(int index);

	string GetDescription(SourceRange range);
}
public struct IndexRange
{
	public System.Collections.Generic.IEnumerable<int> indices;

	public int start;

	public int length;

	public bool isComplete;
}
public struct ProjectInfo
{
	public string name;

	public string path;

	public string guid;

	public bool isEnabled;
}
public enum NavigationKind
{
	Definition,
	Declaration,
	Reference,
	Implementation
}
internal interface ISmartTagLocator
{
	ISmartTagSession FindSmartTag(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, SourceCoordinates position, out FlatSpan span);

	ISmartTagResolver FindSmartTagAt(ITextBuffer buffer, ISmartTagSpanProvider provider, out FlatSpan span);
}
public interface IIconMetrics
{
	int IconWidth
	{
		get;
	}

	int IconHeight
	{
		get;
	}

	int IconPadding
	{
		get;
	}

	System.Windows.Forms.ImageList GetIconList();
}
public interface ICodeMapMenu
{
	CodeMapGoToHandler GoToHandler
	{
		get;
	}

	ICodeMapCommand[] Commands
	{
		get;
	}

	Guid CommandSetId
	{
		get;
	}

	int CommandId
	{
		get;
	}

	int Priority
	{
		get;
	}

	bool IsVisible
	{
		get;
	}
}
public interface IParseContextFactory
{
	ParseContext Create(IParseRequest request, bool isBackground, bool isExplicit);
}
public struct ItemGroup
{
	public string name;

	public string title;

	public string version;

	public ItemPart[] parts;

	public struct ItemPart
	{
		public string identifier;

		public string text;

		public string display;
	}
}
public delegate bool TextFilter(string text);
[System.Flags]
public enum SpanOptions
{
	None = 0,
	Inline = 1,
	Block = 2
}
public struct BufferEntry
{
	public string name;

	public uint id;

	public Microsoft.VisualStudio.TextManager.Interop.IVsTextLines lines;
}
public interface ICompletionSource : System.IDisposable
{
	int Count
	{
		get;
	}

	string GetTitle(int index);

	string GetDescription(int index);

	int GetImageIndex(int index);

	string GetDisplayText(int index);

	bool? ShouldCommit(string text, int position, char ch);

	bool TryCommit(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, string text, int line, int column, char commitChar, out string result);

	CompletionSession CreateSession(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, Microsoft.VisualStudio.TextManager.Interop.IVsCompletionSet completionSet, System.Drawing.Point location, int position, System.Windows.Forms.ImageList imageList, bool autoComplete);

	bool SupportsFiltering
	{
		get;
	}

	bool TryMatch(string text, out int index, out bool isUnique);

	Descriptor GetDescriptor();
}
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

	void ApplyEdits(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> edits, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, SourceRange? range = null);

	string GetNewLine(int line);

	void SetSpanTag(object tag, Microsoft.VisualStudio.TextManager.Interop.TextSpan span);

	void SetSpans(SourceSpanInfo[] spans);

	void ApplyReplacements(string path, ReplacementEdit[] edits);

	void SetRecords(System.Collections.Generic.List<ParseContext.SpanRecord> records);

	void Attach(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view);

	void SetMetadata(string key, SourceRange range);
}
public interface IRangeFinder : ILanguageHost, System.IDisposable
{
	bool TryFindRange(string text, int position, out int start, out int end);
}
internal interface IBuildConfigurator
{
	TemplateCatalog.TemplateItem[] Entries
	{
		get;
	}

	bool IsActive
	{
		get;
	}

	TemplateCatalog.TemplateGroup[] Descriptors
	{
		get;
	}

	ConfigurationFlags Kind
	{
		get;
	}

	IBuildResult Build(ConfigurationFlags flags, bool force, string configuration, string platform);

	System.Collections.Generic.KeyValuePair<string[], string[]> ResolvePair(string[] paths, string directory, string suffix);
}
public interface IFilteredMemberProvider : IMemberProvider
{
	System.Collections.Generic.IEnumerable<ClassifiedToken> GetFilteredMembers(ISymbolSource source, int position, string text, ref int offset, IEditSession session, bool includeAll);
}
internal interface ISmartTagSession : ISmartTagHost, IUniversalSmartTag, System.IDisposable
{
	SmartTagState GetState(ITextBuffer buffer, ISmartTagSpanProvider provider, out SmartTagSpan span);

	bool ContainsPoint(SourceCoordinates position);
}
public interface ISmartTagSource
{
	IDataHolder GetContext();

	void Reset();
}
public struct ClassifiedToken
{
	public int start;

	public int end;

	public int depth;

	public uint flags;

	public TokenCategory category;

	public TokenType tokenType;
}
internal interface ISmartTagResolver : ISmartTagHost, IUniversalSmartTag, System.IDisposable
{
	SmartTagState Resolve(ITextBuffer buffer, ISmartTagSpanProvider provider, out SmartTagSpan span, out bool changed);
}
internal interface IDepthNode : INode
{
	int Depth
	{
		get;
	}
}
internal interface INode
{
	INode Parent
	{
		get;
	}

	INode[] Children
	{
		get;
	}

	bool Matches(ClangSourceAnalyzer analyzer);
}
public enum SearchDirection
{
	Forward,
	Backward
}
public delegate void MessageHandler(string message);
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

	Microsoft.VisualStudio.TextManager.Interop.IVsTextView OpenView(string path, TextRange range, bool activate = true);

	System.Windows.Forms.ImageList GetImageList();

	void Subscribe(System.Guid paneId, System.Guid ownerId, TextFilter filter, MessageHandler handler);

	void Unsubscribe(TextFilter filter, MessageHandler handler);

	IEditSession BeginSession();

	IEditSession OpenSession(string path);

	ITextBuffer GetBuffer(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view);

	object GetService(System.Type serviceType);

	System.Collections.Generic.IEnumerable<BufferEntry> GetBufferEntries();

	GalleRio.GUI.ISmartNavigationBar CreateNavigationBar(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow codeWindow);

	bool IsSameFile(string first, string second);

	GalleRio.IntelliSense.IEditorBarManager GetBarManager(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view);

	void GetWindowState(out int state, out bool visible);

	void Refresh();

	object ReadOption(string name);

	void StoreTasks(string path, Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection[] tasks);

	void SetDebugMode(bool enabled);

	void Register(IViewOptions options);
}
internal interface ICodeSenseFactory
{
	ICodeSenseSession Create(string projectPath, string configuration, SourceFileCollection sources, CodeSenseProfile profile, ICompilerSettings compilerSettings, IClangCodeSenseCompatibleProject project);
}
public interface IEntryCollection
{
	System.Collections.Generic.IEnumerable<IListItem> Items
	{
		get;
	}

	void SetEnabled(string name, bool enabled);

	IndexRange GetRange(string name);
}
/// <summary>
/// Flag values can be combined. Internal sits at 0x1000, far above the configuration bits.
/// </summary>
[System.Flags]
internal enum ConfigurationFlags
{
	None = 0,
	Debug = 1,
	Release = 2,
	Trace = 4,
	Internal = 0x1000
}
internal struct SmartTagSpan
{
	public FlatSpan span;
}
public interface IActionRunner
{
	void Run();
}
public enum SmartTagState
{
	None,
	Hidden,
	Visible,
	Active
}
public interface IPositionTracker
{
	int Position { get; set; }

	void Reset();
}
public interface IDataHolder
{
	object GetData();

	int Index
	{
		get;
	}

	int Count
	{
		get;
	}
}
public interface ILanguageHost : System.IDisposable
{
	IParseContextFactory ParseFactory
	{
		get;
	}

	ProjectInfo ProjectInfo
	{
		get;
	}

	ColorItem[] ColorItems
	{
		get;
	}

	string LanguageName
	{
		get;
	}

	string FileExtension
	{
		get;
	}

	bool IsSupported
	{
		get;
	}

	IIconMetrics IconMetrics
	{
		get;
	}

	ICodeMapMenu CodeMapMenu
	{
		get;
	}

	bool IsBusy
	{
		get;
	}

	SelectionState CurrentSelection
	{
		get;
	}

	bool IsCodeSenseEnabled
	{
		get;
	}

	bool IsDebugEnabled
	{
		get;
	}

	IMemberProvider GetMemberProvider();

	IEditSession OpenSession(string path);

	void LogMessage(string message);

	void ReportError(System.Exception exception);

	void Initialize(IIdeHost host);

	void SetImageList(System.Windows.Forms.ImageList imageList);

	void SetActiveFile(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, string path);

	bool ShouldParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper reason);

	System.IDisposable CreateScope();
}
public interface IListItem
{
	int Index
	{
		get;
	}

	string Name
	{
		get;
	}

	char Symbol
	{
		get;
	}

	bool IsSelected
	{
		get;
		set;
	}

	object Payload
	{
		get;
		set;
	}
}
public enum KeyCode
{
	Key0,
	Key1,
	Key2,
	Key3,
	Key4,
	Key5,
	Key6,
	Key7,
	Key8,
	Key9,
	Key10,
	Key11,
	Key12,
	Key13,
	Key14,
	Key15,
	Key16,
	Key17,
	Key18,
	Key19,
	Key20,
	Key21,
	Key22,
	Key23,
	Key24,
	Key25
}
/// <summary>
/// The Alias members share values with the plain ones. ToString and Enum.GetName may therefore
/// return either name for those values.
/// </summary>
public enum ClassificationTone
{
	Tone0 = 0,
	Tone0Alias = 0,
	Tone1 = 1,
	Tone1Alias = 1,
	Tone2 = 2,
	Tone2Alias = 2,
	Tone3 = 3,
	Tone4 = 4,
	Tone5 = 5,
	Tone6 = 6,
	Tone7 = 7,
	Tone8 = 8,
	Tone9 = 9,
	Tone10 = 0xA,
	Tone11 = 0xB,
	Tone12 = 0xC,
	Tone13 = 0xD,
	Tone14 = 0xE,
	Tone15 = 0xF,
	Tone16 = 0x10,
	Tone17 = 0x11,
	Tone17Alias = 0x11,
	Tone18 = 0x12,
	Tone19 = 0x13,
	Tone20 = 0x14,
	Tone21 = 0x15,
	Tone22 = 0x16,
	Tone23 = 0x17,
	Tone24 = 0x18,
	Tone25 = 0x19,
	Tone26 = 0x1A
}
/// <summary>
/// Not a flags enum, even though Both (3) numerically equals Word|Character.
/// </summary>
public enum WrapMode
{
	None = 0,
	Word = 1,
	Character = 2,
	Both = 3,
	Hyphen = 4,
	Line = 5,
	Page = 6
}
internal enum ErrorCode
{
	Code0 = 0x8000,
	Code1 = 0x8001,
	Code2 = 0x8002,
	/// <summary>
	/// 32771 is 0x8003, which keeps the codes consecutive.
	/// </summary>
	Code3 = 32771,
	Code4 = 0x8004,
	Code5 = 0x8005,
	Code6 = 0x8006,
	Code7 = 0x8007,
	Code8 = 0x8008
}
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

	void Commit(out bool changed);

	void ApplyRange(ITextBuffer buffer, SourceCoordinates start, SourceCoordinates end, SourceCoordinates caret, bool select);

	void HandleChar(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, char ch, ITextBuffer buffer);

	void HandleCharWithFlag(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, char ch, ITextBuffer buffer, ref bool handled);

	void CanHandle(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, out bool result);

	void RequestParse(Dravidor.LanguageServices.Interfaces.ParseReasonWrapper reason, int line, int column, int offset, ITextBuffer buffer);

	int QueryCommand(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, uint commandId);

	int ExecuteCommand(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, uint commandId, uint options, nint input, nint output);

	void Highlight(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, int line, int column);

	ClassifiedToken ResolveToken(ISymbolSource source, string text);

	string[] GetLinesText(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines lines, ITextBuffer buffer, int startLine, int endLine, int maxLines);

	SourceRange LocateTarget(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, SourceCoordinates position);

	string GetSuggestion(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, int line, int column, bool extended, out string details);

	System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> GetReplacements(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, Microsoft.VisualStudio.TextManager.Interop.TextSpan span, SearchDirection direction, out SourceRange? range);

	void NavigateTo(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, SourceCoordinates position);

	void SetWindowMode(Microsoft.VisualStudio.TextManager.Interop.IVsCodeWindow codeWindow, bool enabled);

	bool CanNavigate(NavigationKind kind, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer);

	void NavigateWithCodeMap(NavigationKind kind, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, ICodeMapProvider codeMap);

	void GetSessionTag(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, out object tag);

	void SetSessionTag(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, object tag);

	bool TryInvoke(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, System.Threading.ThreadStart action);

	void CloseView(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view);

	bool TryAdjustSpan(ITextBuffer buffer, ref Microsoft.VisualStudio.TextManager.Interop.TextSpan span, bool extend);

	bool IsReady();

	bool Accept(IViewOptions options);

	void BindLines(Microsoft.VisualStudio.TextManager.Interop.IVsTextLines lines);
}
public struct Descriptor
{
	public string caption;

	public string description;
}
public interface IBraceValidator
{
	bool IsValid(ITextBuffer buffer, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view);
}
public enum TokenType
{
	Kind0 = 0,
	Kind1 = 1,
	Kind2 = 2,
	Kind3 = 3,
	Kind4 = 4,
	Kind5 = 5,
	Kind6 = 6,
	Kind7 = 7,
	Kind8 = 8,
	Kind9 = 9,
	Kind10 = 10
}
