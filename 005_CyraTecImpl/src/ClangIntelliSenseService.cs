/*
 * Hosts a C/C++ language service in Visual Studio that hands work to a C++ engine reached through
 * EngineHost, either in a separate host process over IPC remoting or in-process. The constructor
 * loads settings, fills the colorable-item table, picks the transport and starts a worker thread
 * that logs engine messages until Dispose. A 300 ms UI-thread timer drives the heartbeat, deferred
 * top source bar attachment and code navigation refresh, and the last two pause while a
 * SuspendScope is open. SetActiveDocument retargets the completion list, the loaded-file LRU cache
 * and the top bar. Initialize must supply the IDE host before m_Ide is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using GalleRio;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using VisualGDB.WPF.SourceBars;
using VisualGDB.AutoTests;
using VisualGDB.Common_GUI.WPF;
using CppLanguageService;
using ITopSourceBarModel = CppProjectEngine.Interfaces.ITopSourceBarModel;
using ICFLAGSDisplayer = CppProjectEngine.Interfaces.ICFLAGSDisplayer;
using CppLanguageServiceSettings = CppProjectEngine.Settings.CppLanguageServiceSettings;

[Guid("F92A9961-F535-4F5C-A350-3C929D33C8F8")]
public partial class ClangIntelliSenseService : ILanguageHost, IDisposable, ICodeSenseFactory, IVsExpansionEvents, ICppLanguageService, ICFLAGSDisplayer
{
	/// <summary>
	/// Classification format names for the three reference highlight items registered at the end of
	/// the constructor; they are also the node names of those ColorItem entries.
	/// </summary>
	public const string CodeReferenceFormat = "DravidorCppNormalRef", WriteReferenceFormat = "DravidorCppWriteRef", MacroReferenceFormat = "DravidorCppMacroRef";

	#region Language format

	/// <summary>
	/// Returned through ParseFactory; created in the constructor as a TaskCommentHelper bound to
	/// this service.
	/// </summary>
	readonly IParseContextFactory m_ParseFactory;
	readonly ProjectInfo m_ProjectInfo;
	/// <summary>
	/// One entry per TokenClass value, indexed by (int)TokenClass - 1, and filled by the
	/// AddStandardClassificationFormat and AddClassificationFormat helpers in the constructor.
	/// </summary>
	readonly ColorItem[] m_ColorableItems;
	/// <summary>
	/// Set only when the remoting transport is used; IsMainThread compares thread IDs against it
	/// for the transport's ThreadCheck event.
	/// </summary>
	readonly System.Threading.Thread m_MainThread;
	internal readonly CodeSenseProjectRegistry ProjectManager;
	internal readonly ContextLogger Logger;
	/// <summary>
	/// Calls into the C++ engine from this class go through EngineHost.Invoke, passing a lambda
	/// that receives the engine proxy; OnSolutionClosed resets the connection and Dispose closes
	/// it.
	/// </summary>
	internal readonly EngineConnection<CppEngineProxy> EngineHost;
	internal readonly RequestRouter Router;
	/// <summary>
	/// Transport under EngineHost, remoting or in-process depending on the constructor's
	/// createBackendHost flag; it is also handed to the ClangFormatSession in GetClassifications
	/// and is disposed last in Dispose.
	/// </summary>
	readonly EngineTransport m_HostBackend;
	/// <summary>
	/// Captured from the constructing thread; PostToUiThread and InvokeOnUiThread marshal through
	/// it and do nothing when it is null.
	/// </summary>
	readonly SynchronizationContext m_MainThreadContext;
	public readonly CodeJumpsController SourceBarController;
	internal AnnotationTracker AnnotationManager;
	public int EditCount;

	/// <summary>
	/// Raised by RaiseProgress with a caller-supplied index; this class only forwards it.
	/// </summary>
	public event Action<int> ProgressChanged;
	internal void RaiseProgress(int index) => ProgressChanged?.Invoke(index);

	/// <summary>
	/// Reads and writes m_nItems directly; nothing else in this class touches that field.
	/// </summary>
	internal int Revision
	{
		get => m_nItems;
		set => m_nItems = value;
	}

	/// <summary>
	/// Stores a ColorItem whose name and display name are both className and whose last three
	/// string arguments are null, at slot (int)tok - 1; for example TokenClass.Number (29) lands in
	/// slot 28.
	/// </summary>
	void AddStandardClassificationFormat(TokenClass tok, string className, ClassificationTone foreground, ClassificationTone background)
	{
		m_ColorableItems[(int)tok - 1] =
			new ColorItem(className, className, foreground, background, System.Drawing.Color.Empty, System.Drawing.Color.Empty, SpanOptions.None, null, null, null);
	}

	/// <summary>
	/// Passes node as the ColorItem name and in two later string slots, with defaultTokenFormat
	/// between them; the constructor's calls with exactly six arguments resolve to this overload
	/// because no defaults have to be filled in.
	/// </summary>
	void AddClassificationFormat(TokenClass tok, string node, string displayName, ClassificationTone foreground = ClassificationTone.Tone0, ClassificationTone background = ClassificationTone.Tone1, string defaultTokenFormat = null)
	{
		m_ColorableItems[(int)tok - 1] =
			new ColorItem(node, displayName, foreground, background, System.Drawing.Color.Empty, System.Drawing.Color.Empty, SpanOptions.None, node, defaultTokenFormat, node);
	}

	/// <summary>
	/// Eight-argument overload used for the constructor, template parameter and reference items; it
	/// sets the read-only foreground and background colors and passes defaultTokenFormat where the
	/// other overload passes node, leaving the last two string slots null.
	/// </summary>
	void AddClassificationFormat(TokenClass tok, string node, string displayName, ClassificationTone foreground = ClassificationTone.Tone0, ClassificationTone background = ClassificationTone.Tone1, string defaultTokenFormat = null, System.Drawing.Color readOnlyForeground = default, System.Drawing.Color readOnlyBackground = default)
	{
		m_ColorableItems[(int)tok - 1] =
			new ColorItem(node, displayName, foreground, background, readOnlyForeground, readOnlyBackground, SpanOptions.None, defaultTokenFormat, null, null);
	}

	int m_nItems = 0;

	#endregion

	/// <summary>
	/// Nesting count of open SuspendScope objects; while it is above zero the timer skips the code
	/// navigation update and OnSourceBarModelChanged ignores model changes.
	/// </summary>
	int m_ActiveCompletionSessions;
	public readonly EnvDTE.DTE Dte;
	readonly LoadedFileCache m_LoadedFiles;
	readonly CodeNavigationAnnotator m_CodeNavigationAnnotator;
	/// <summary>
	/// Fires OnTimer every 300 ms on the thread that created it, which must run a message loop for
	/// WinForms timer ticks to arrive.
	/// </summary>
	readonly System.Windows.Forms.Timer m_RefreshTimer;
	public readonly IEngineHost Host;
	/// <summary>
	/// Last engine status summary seen by OnTimer; StateChanged is raised only when a new one
	/// differs by Equals.
	/// </summary>
	EngineMessage.StatusSummary m_LastSummary;
	long m_ChangeCounter;
	IIdeHost m_Ide;
	/// <summary>
	/// Index of the first image this service appended to the shared image list in SetImageList;
	/// GetImageIndex adds ImageKind values to it.
	/// </summary>
	int m_ImageOffset;
	SmartSuggestionListForm m_SuggestionList;
	internal readonly IIconMetrics ErrorIcons;
	public readonly Guid EngineId;
	IVsTextView m_TopView;
	CppFileSession m_LastActiveSourceFile;
	IDisposable m_SourceBarSubscription;
	TopSourceBar m_TopSourceBar;
	string m_AnnotatedKeywords;
	/// <summary>
	/// Assigned as the last step of the constructor, so it is only set once construction has run to
	/// the end.
	/// </summary>
	public static ClangIntelliSenseService Instance;
	public bool IsReady;
	EnvDTE.DebuggerEvents m_DebuggerEvents;
	public const string GdbEngineName = "C/C++ (gdb)";
	public static bool IsEngineDisabled;
	/// <summary>
	/// Ensures PromptMefCacheReset asks the user at most once per service instance.
	/// </summary>
	bool m_MefCachePromptShown;
	public readonly ObservableEngineStatus EngineStatus;

	public readonly CppLanguageServiceSettings Settings = new CppLanguageServiceSettings();
	/// <summary>
	/// Guards creation and disposal of m_SuggestionList between GetCompletionProvider and
	/// SetActiveDocument.
	/// </summary>
	object m_CompletionLock = new object();
	public SymbolSearchView Telemetry = new SymbolSearchView();

	/// <summary>
	/// Builds the service in a fixed order: timer and helper objects, logger, settings from the
	/// registry and Visual Studio properties, the colorable-item table, the engine transport, the
	/// project registry and the message-polling thread, then the extension table and Instance.
	/// </summary>
	public ClangIntelliSenseService(IEngineHost host, bool createBackendHost, Guid languageId, StreamWriter engineLogWriterOrNull)
	{
		Host = host;
		m_RefreshTimer = new System.Windows.Forms.Timer();
		m_RefreshTimer.Interval = 300;
		m_RefreshTimer.Tick += OnTimer;
		m_RefreshTimer.Enabled = true;

		AnnotationManager = new AnnotationTracker(this);
		// ActiveStatus is static, so static log calls go to the status of the most recently
		// constructed service.
		ActiveStatus = EngineStatus = new ObservableEngineStatus(this);
		SourceBarController = new CodeJumpsController(this, host.AdvancedControlHost);
		// Locking the writer serializes this line with any other code that takes a lock on the
		// same writer.
		if (engineLogWriterOrNull != null)
			lock (engineLogWriterOrNull)
				engineLogWriterOrNull.WriteLine("Initializing CppEngine...");
		Logger = new ContextLogger(engineLogWriterOrNull);
		Router = new RequestRouter(this);

		Dte = host.DTE;
		// DTE reports versions such as "16.0"; everything before the first dot is parsed, giving
		// DteMajorVersion 16, and text that does not parse leaves it at 0.
		var ver = Dte.Version;
		int idx = ver.IndexOf('.');
		if (idx != -1)
			ver = ver.Substring(0, idx);
		int.TryParse(ver, out DteMajorVersion);

		try
		{
			// The registry subkey is created if absent; saved values are deserialized into the
			// existing Settings object, passing the assembly that holds the statement formatting
			// settings type.
			using (var rk = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine"))
				XmlSerializationTools.TryLoadFromRegistry(Settings, rk, typeof(CppEngine.Statements.StatementFormattingSettings).Assembly);

			// For DteMajorVersion 14 or higher the settings attach to the
			// ApplicationPrivateSettings roaming path under the DTE registry root with the flag
			// true; older versions use the Language Services path with false.
			if (DteMajorVersion >= 14)
				Settings.AttachToVsProperties(Dte.RegistryRoot + @"\ApplicationPrivateSettings\LanguageService\C/C++\Roaming", true);
			else
				Settings.AttachToVsProperties(Dte.RegistryRoot + @"\Languages\Language Services\C/C++", false);
		}
		catch (Exception ex)
		{
			// A settings load failure is only logged; construction continues with whatever
			// Settings already holds.
			Logger.CreateContext(ContextLogger.Component.CppEngine, null, false).TraceError(ex, "while trying to load settings");
		}
		m_LoadedFiles = new LoadedFileCache(Settings);
		m_CodeNavigationAnnotator = new CodeNavigationAnnotator(this);
		m_CodeNavigationAnnotator.ModelChanged += OnSourceBarModelChanged;
		EngineId = languageId;
		m_ParseFactory = new TaskCommentHelper(this);
		m_DebuggerEvents = Dte.Events.DebuggerEvents;
		// Captured here, so the constructor has to run on the UI thread for PostToUiThread and
		// InvokeOnUiThread to target it.
		m_MainThreadContext = SynchronizationContext.Current;
		ErrorIcons = new IconIndexMap();
		m_ProjectInfo = new ProjectInfo { guid = "//", isEnabled = true, path = "/*", name = "*/" };
		// Sized from the count of TokenClass values (31), which matches the 1-based enum so each
		// value maps to index value - 1.
		m_ColorableItems = new ColorItem[Enum.GetValues(typeof(TokenClass)).Length];
		AddStandardClassificationFormat(TokenClass.Identifier, "Identifier", ClassificationTone.Tone23, ClassificationTone.Tone1);
		AddStandardClassificationFormat(TokenClass.Keyword, "Keyword", ClassificationTone.Tone15, ClassificationTone.Tone1);
		AddStandardClassificationFormat(TokenClass.PreprocessorKeyword, "Preprocessor Keyword", ClassificationTone.Tone15, ClassificationTone.Tone1);
		AddStandardClassificationFormat(TokenClass.XmlDocComment, "XML Doc Comment", ClassificationTone.Tone5, ClassificationTone.Tone1);

		AddStandardClassificationFormat(TokenClass.Number, "Number", ClassificationTone.Tone23, ClassificationTone.Tone1);
		AddStandardClassificationFormat(TokenClass.Comment, "Comment", ClassificationTone.Tone5, ClassificationTone.Tone1);
		AddStandardClassificationFormat(TokenClass.StringLiteral, "String", ClassificationTone.Tone4, ClassificationTone.Tone1);
		AddStandardClassificationFormat(TokenClass.Operator, "Operator", ClassificationTone.Tone23, ClassificationTone.Tone1);
		AddStandardClassificationFormat(TokenClass.ExcludedCode, "Excluded Code", ClassificationTone.Tone11, ClassificationTone.Tone1);

		AddClassificationFormat(TokenClass.ClassTemplate, "CppClassTemplateSemanticTokenFormat", "C++ Class Templates", ClassificationTone.Tone9, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.Enumerator, "CppEnumSemanticTokenFormat", "C++ Enumerators", ClassificationTone.Tone0, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.Field, "CppMemberFieldSemanticTokenFormat", "C++ Fields", ClassificationTone.Tone0, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.FunctionTemplate, "CppFunctionTemplateSemanticTokenFormat", "C++ Function Templates", ClassificationTone.Tone4, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.Function, "CppFunctionSemanticTokenFormat", "C++ Functions", ClassificationTone.Tone4, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.Label, "CppLabelSemanticTokenFormat", "C++ Labels", ClassificationTone.Tone0, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.LocalVariable, "CppLocalVariableSemanticTokenFormat", "C++ Local Variables", ClassificationTone.Tone0, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.Macro, "CppMacroSemanticTokenFormat", "C++ Macros", ClassificationTone.Tone8, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.MemberFunction, "CppMemberFunctionSemanticTokenFormat", "C++ Member Functions", ClassificationTone.Tone4, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.MemberOperator, "CppMemberOperatorSemanticTokenFormat", "C++ Member Operator Functions", ClassificationTone.Tone9, ClassificationTone.Tone1, "CppTypeSemanticTokenFormat");
		AddClassificationFormat(TokenClass.Namespace, "CppNamespaceSemanticTokenFormat", "C++ Namespaces", ClassificationTone.Tone0, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.Parameter, "CppParameterSemanticTokenFormat", "C++ Parameters", ClassificationTone.Tone11, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.StaticField, "CppStaticMemberFieldSemanticTokenFormat", "C++ Static Fields", ClassificationTone.Tone0, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.StaticMemberFunction, "CppStaticMemberFunctionSemanticTokenFormat", "C++ Static Member Functions", ClassificationTone.Tone4, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.UserType, "CppTypeSemanticTokenFormat", "C++ User Types", ClassificationTone.Tone9, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.GlobalVariable, "CppGlobalVariableSemanticTokenFormat", "C++ Variables", ClassificationTone.Tone0, ClassificationTone.Tone1, null);
		AddClassificationFormat(TokenClass.Constructor, "DravidorCppStructors", "C++ Constructors and Destructors", ClassificationTone.Tone4, ClassificationTone.Tone1, "CppFunctionSemanticTokenFormat", default(System.Drawing.Color), default(System.Drawing.Color));
		AddClassificationFormat(TokenClass.TemplateTypeParameter, "DravidorCppTypeParams", "C++ Template Type Parameters", ClassificationTone.Tone9, ClassificationTone.Tone1, "CppParameterSemanticTokenFormat", default(System.Drawing.Color), default(System.Drawing.Color));
		AddClassificationFormat(TokenClass.TemplateNonTypeParameter, "DravidorCppNonTypeParams", "C++ Template Non-Type Parameters", ClassificationTone.Tone11, ClassificationTone.Tone1, "CppParameterSemanticTokenFormat", default(System.Drawing.Color), default(System.Drawing.Color));
		// The three reference highlight items also get a fixed read-only background color.
		AddClassificationFormat(TokenClass.CodeReference, CodeReferenceFormat, "Code reference", ClassificationTone.Tone23, ClassificationTone.Tone14, null, default, System.Drawing.Color.FromArgb(253, 251, 172));
		AddClassificationFormat(TokenClass.CodeReferenceWrite, WriteReferenceFormat, "Code reference (write)", ClassificationTone.Tone23, ClassificationTone.Tone16, null, default, System.Drawing.Color.FromArgb(253, 174, 172));
		AddClassificationFormat(TokenClass.MacroReference, MacroReferenceFormat, "Code reference (C/C++ macro)", ClassificationTone.Tone23, ClassificationTone.Tone11, null, default, System.Drawing.Color.FromArgb(212, 212, 212));

		// With createBackendHost the engine runs in a separate host process reached over remoting,
		// and the connection factory calls CreateEngineHost to start it; otherwise the proxy is
		// created in-process.
		if (createBackendHost)
		{
			var transport = new EngineTransport.RemotingTransport();
			transport.ConnectionLost += OnConnectionLost;
			// Only this branch records the main thread, because only the remoting transport's
			// ThreadCheck event calls IsMainThread.
			m_MainThread = System.Threading.Thread.CurrentThread;
			transport.ThreadCheck += IsMainThread;
			m_HostBackend = transport;
			EngineHost = new EngineConnection<CppEngineProxy>(m_HostBackend, () => CreateEngineHost(transport), false);
		}
		else
		{
			m_HostBackend = new EngineTransport.InProcessTransport();
			EngineHost = new EngineConnection<CppEngineProxy>(m_HostBackend, () => new CppEngineProxy(), true);
		}

		ProjectManager = new CodeSenseProjectRegistry(this, Dte, host.ArgExtractor, this);
		ProjectManager.SolutionClosed += OnSolutionClosed;
		// Replaces the field initializer's dictionary with an ordinal case-insensitive one; keys
		// are extensions with a leading dot, true for source and false for header.
		SourceExtensionFlags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		// StartWorkerThread is true from its field initializer, so the message-polling thread
		// always starts here and runs until Dispose.
		if (StartWorkerThread)
		{
			m_EngineInitializationThread = new System.Threading.Thread(PollEngineMessages);
			m_EngineInitializationThread.Start();
		}
		// Header extensions are written after source ones, so an extension listed in both arrays
		// would end up as a header; for example ".cpp" maps to true, and ".H" is found as a header
		// through the case-insensitive comparer.
		foreach (var n in SourceExtensions)
			SourceExtensionFlags["." + n] = true;
		foreach (var n in HeaderExtensions)
			SourceExtensionFlags["." + n] = false;
		Instance = this;
	}

	/// <summary>
	/// Drops every line of src that contains any semicolon-separated entry of the
	/// IgnoredClangFormatStatements setting; with the setting "foo;bar", the text "a\nfoo()\nb"
	/// becomes "a\nb". A null or whitespace-only setting returns src unchanged.
	/// </summary>
	public string FilterIgnoredStatements(string src)
	{
		if (!string.IsNullOrEmpty(Settings.FormattingEngine.IgnoredClangFormatStatements?.Trim()))
		{
			var Filters = Settings.FormattingEngine.IgnoredClangFormatStatements.Split(';');

			// Splitting and joining on '\n' alone keeps any '\r' attached to the surviving lines,
			// so CRLF text stays CRLF.
			var Lines = src.Split('\n');
			Lines = Lines.Where(l => !ContainsAny(l, Filters)).ToArray();
			src = string.Join("\n", Lines);
		}

		return src;
	}

	/// <summary>
	/// Ordinal, case-sensitive substring test that returns at the first filter found in the line.
	/// </summary>
	private bool ContainsAny(string Line, string[] Filters)
	{
		foreach (var f in Filters)
			if (Line.Contains(f))
				return true;
		return false;
	}

	/// <summary>
	/// Decides whether a symbol kind gets an annotation: for hovers every listed kind qualifies,
	/// otherwise the matching CodeJumps setting must be on; a Field with AnnotateFields off is
	/// annotated for a hover but not in the editor. Kinds not listed return false in both cases.
	/// </summary>
	internal static bool ShouldAnnotate(CppLanguageServiceSettings set, SymbolKind2 tokenKind, bool forHover)
	{
		switch (tokenKind)
		{
			case SymbolKind2.Field:
			case SymbolKind2.StaticField:
			case SymbolKind2.Parameter:
			case SymbolKind2.Enum:
				if (!forHover && !set.CodeJumps.AnnotateFields)
					return false;
				return true;
			case SymbolKind2.Function:
			case SymbolKind2.MemberFunction:
			case SymbolKind2.StaticFunction:
			case SymbolKind2.CopyConstructor:
			case SymbolKind2.DefaultConstructor:
			case SymbolKind2.Destructor:
			case SymbolKind2.MacroCodeReference:
			case SymbolKind2.CodeReference:
				if (!forHover && !set.CodeJumps.AnnotateFunctions)
					return false;
				return true;
			case SymbolKind2.UserType:
			case SymbolKind2.MemberOperatorFunction:
			case SymbolKind2.ClassTemplatePartialSpec:
				if (!forHover && !set.CodeJumps.AnnotateClasses)
					return false;
				return true;
			case SymbolKind2.Variable:
			case SymbolKind2.StaticVariable:
				if (!forHover && !set.CodeJumps.AnnotateGlobalVariables)
					return false;
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Reports whether the string has a '\r' followed by a character other than '\n'; "a\rb" gives
	/// true and "a\r\nb" gives false, while a '\r' in the last position is not checked because the
	/// loop stops one character early. Null returns false.
	/// </summary>
	public static bool HasLoneCarriageReturn(string contentsPath)
	{
		if (contentsPath == null)
			return false;

		for (int i = 0; i < contentsPath.Length - 1; i++)
			if (contentsPath[i] == '\r' && contentsPath[i + 1] != '\n')
				return true;

		return false;
	}

	/// <summary>
	/// Builds a one-off ClangFormatSession whose buffer factory creates a remote text buffer in the
	/// engine holding codeBeingCommitted with ignored statements filtered out, then passes it with
	/// the editor buffer's lines and text to CppFileSession.ComputeEditChanges to get span and text
	/// pairs.
	/// </summary>
	public List<KeyValuePair<TextSpan, string>> GetClassifications(ITextBuffer buffer, string path, string codeBeingCommitted)
	{
		return CppFileSession.ComputeEditChanges(new CodeSenseBackend.ClangFormatSession(this, m_HostBackend, null, () =>
		{
			var textBuffer = EngineHost.Invoke<RemoteTextBuffer>(engine => engine.CreateTextBuffer(), ToggleState.Off);
			textBuffer.SetText(FilterIgnoredStatements(codeBeingCommitted));
			return textBuffer;
		}), path, buffer.GetTextLines(), buffer.GetText(), default(TextSpan), false);
	}

	public event Action<EngineMessage.StatusSummary> StateChanged;

	/// <summary>
	/// Runs on each timer tick. The two try blocks are separate so a failure in the heartbeat, top
	/// bar or annotator step still lets the status check run; both swallow all exceptions.
	/// </summary>
	private void OnTimer(object sender, EventArgs a)
	{
		try
		{
			Heartbeat?.Invoke(this, a);
			// A top bar that could not be attached earlier is retried by replaying the annotator's
			// current model through OnSourceBarModelChanged; the flag is cleared first so a retry
			// that fails again and sets it waits for the next tick.
			if (m_TopSourceBarRequested)
			{
				m_TopSourceBarRequested = false;
				OnSourceBarModelChanged(m_CodeNavigationAnnotator, m_CodeNavigationAnnotator.Model);
			}

			// The annotator refresh is skipped while any SuspendScope is open.
			if (0 == m_ActiveCompletionSessions)
				m_CodeNavigationAnnotator?.Update();
		}
		catch
		{
		}

		try
		{
			var summary = m_LastActiveSourceFile?.Engine?.RdbSummary;
			// Equals handles null on either side, so going from a summary to no active file also
			// raises StateChanged, with null.
			if (!Equals(summary, m_LastSummary))
				StateChanged?.Invoke(summary);
			m_LastSummary = summary;
		}
		catch { }
	}

	public long ChangeCounter
	{
		get { return m_ChangeCounter; }
		private set { m_ChangeCounter = value; }
	}

	/// <summary>
	/// Bumps ChangeCounter and the source bar controller revision; className is not used.
	/// </summary>
	public void NotifyChanged(string className)
	{
		ChangeCounter++;
		SourceBarController.IncrementRevision();
	}

	/// <summary>
	/// Builds a lookup once from the engine's annotated keyword list: each line of at least two
	/// characters is stored without its first character, so a line "xfoo" makes "foo" a keyword.
	/// Later calls reuse the set.
	/// </summary>
	public bool IsAnnotatedKeyword(string name)
	{
		if (m_AnnotatedKeywordSet == null)
		{
			var keywords = new Dictionary<string, bool>();
			foreach (var line in GetAnnotatedKeywords().Split('\n'))
				if (line.Length >= 2)
					keywords[line.Substring(1)] = true;
			m_AnnotatedKeywordSet = keywords;
		}
		return m_AnnotatedKeywordSet.ContainsKey(name);
	}

	/// <summary>
	/// Queues creation of the separate top bar host window on the UI thread.
	/// </summary>
	public void EnsureTopBarHost()
	{
		PostToUiThread(CreateTopBarHostWindow);
	}

	public void NoOp()
	{
	}

	/// <summary>
	/// Worker-thread loop that calls ReadMessages(100) on the engine and logs each returned message
	/// under the CodeDatabase component until m_IsDisposed is set.
	/// </summary>
	private void PollEngineMessages()
	{
		while (!m_IsDisposed)
		{
			try
			{
				bool succeeded = false;
				// succeeded stays false if Invoke never runs the lambda or ReadMessages throws;
				// both cases pause 100 ms before retrying so the loop does not spin.
				var messages = EngineHost.Invoke<EngineMessage[]>(engine =>
				{
					succeeded = true;
					try
					{
						return engine.ReadMessages(100);
					}
					catch
					{
						succeeded = false;
						return null;
					}
				}, ToggleState.On);

				if (!succeeded)
				{
					System.Threading.Thread.Sleep(100);
					continue;
				}

				if (messages != null)
				{
					foreach (var msg in messages)
					{
						var entryType = ContextLogger.EntryType.Info;
						if (msg is EngineMessage.Diagnostic diag)
						{
							// Diagnostic severity 0 is logged as an error and 1 as a warning; any
							// other severity and every non-diagnostic message stay at Info.
							switch (diag.Severity)
							{
								case 0:
									entryType = ContextLogger.EntryType.Error;
									break;
								case 1:
									entryType = ContextLogger.EntryType.Warning;
									break;
							}
						}
						Logger.LogAt(entryType, ContextLogger.Component.CodeDatabase, msg.ToString(), msg.Timestamp);
					}
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Resets the engine connection whenever the project registry reports that the solution closed.
	/// </summary>
	private void OnSolutionClosed(object sender, EventArgs e)
	{
		EngineHost.Reset();
	}

	/// <summary>
	/// Logs only when the transport reports it is reconnecting and supplies an exception; other
	/// loss reports are ignored.
	/// </summary>
	private void OnConnectionLost(Exception ex, bool reconnecting)
	{
		if (reconnecting && ex != null)
			Logger.Log(ContextLogger.EntryType.Exception, ContextLogger.Component.RemotingEngine, "Connection to C++ engine host lost: " + ex.Message + ". Attempting to reconnect...", ex, null);
	}

	/// <summary>
	/// Connection factory for the remoting transport: registers an IPC channel, starts the engine
	/// host process, connects to the channel URI it reports and can enable crash dumps.
	/// </summary>
	private CppEngineProxy CreateEngineHost(EngineTransport.RemotingTransport transport)
	{
		// The channel is registered at most once per instance, and only when no channel named
		// "ipc" exists in the process, because registering a second channel under the same name
		// would throw.
		if (!m_IpcChannelRegistered)
		{
			if (ChannelServices.GetChannel("ipc") == null)
				ChannelServices.RegisterChannel(new IpcChannel(), false);
			m_IpcChannelRegistered = true;
		}

		// Auto on a 64-bit system or an explicit X64 setting yields "CppEngineHost64.exe"; any
		// other case, including Auto on a 32-bit system, yields "CppEngineHost.exe".
		string suffix = "";
		if (Settings.Other.EngineBitness == CppLanguageServiceSettings.EngineBitness.Auto && PlatformInfo.Is64BitSystem())
			suffix = "64";
		else if (Settings.Other.EngineBitness == CppLanguageServiceSettings.EngineBitness.X64)
			suffix = "64";

		var process = CppEngineProxy.StartHostProcess("CppEngineHost" + suffix + ".exe", out string channelUri);
		var engine = transport.Connect<CppEngineProxy>(process, channelUri);
		// Crash dumps go to a fixed file in a folder under the local application data directory,
		// which is created first, and the reporter executable is looked up next to this assembly.
		if (Settings.Other.SuggestUploadingCrashDumps)
		{
			string dumpDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\VisualGDB\\CppEngineDumps";
			Directory.CreateDirectory(dumpDir);
			string reporterPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "EngineCrashReporter.exe");
			engine.EnableCrashDumps(dumpDir + "\\minidump.dmp", reporterPath);
		}
		return engine;
	}

	/// <summary>
	/// Pulls Visual Studio settings into Settings, then, if SynchronizeVSSettings is on, pushes the
	/// IDE preferences through the host's formatting synchronizer; needs Initialize to have set
	/// m_Ide.
	/// </summary>
	public void SynchronizeSettings()
	{
		Settings.SynchronizeWithVsSettings();
		if (Settings.FormattingEngine.SynchronizeVSSettings)
		{
			var prefs = m_Ide.Preferences;
			Host.ClangFormatSettingsSynchronizer.Synchronize(prefs, Settings);
		}
	}

	public bool IsKnownExtension(string ext) => SourceExtensionFlags.ContainsKey(ext);

	/// <summary>
	/// True only for extensions registered as source; headers and unknown extensions give false
	/// because TryGetValue leaves isSource false on a miss.
	/// </summary>
	public bool IsCompileExtension(string ext)
	{
		bool isSource;
		return SourceExtensionFlags.TryGetValue(ext, out isSource) & isSource;
	}

	public IParseContextFactory ParseFactory => m_ParseFactory;
	public ProjectInfo ProjectInfo => m_ProjectInfo;
	public ColorItem[] ColorItems => m_ColorableItems;

	public IMemberProvider GetMemberProvider() => new Tracing(this);

	internal Tracing CreateScanner() => new Tracing(this);

	public string LanguageName => "C/C++ (VisualGDB)";
	public string FileExtension => "C/C++ files\n*.c;*.cpp;*.cc;*.cxx\n";

	/// <summary>
	/// Finds the translation unit for a file by trying, in order, the backend owning the file, the
	/// backend of the first active solution project and the active backend; if none is found it
	/// logs an error and returns null.
	/// </summary>
	public IEditSession OpenSession(string path)
	{
		if (path == null)
			return null;
		var backend = ProjectManager.FindBackendForFile(path, null) as CodeSenseBackend;
		if (backend == null)
		{
			try
			{
				// ActiveSolutionProjects may be null, empty or hold non-project items, hence the
				// checks; any exception is logged and the lookup falls through to the active
				// backend.
				var projects = (object[])Dte.ActiveSolutionProjects;
				if (projects != null && projects.Length != 0 && projects[0] is EnvDTE.Project)
					backend = ProjectManager.GetBackendByPath((projects[0] as EnvDTE.Project).FullName, true) as CodeSenseBackend;
			}
			catch (Exception ex)
			{
				LogException(ex, "while trying to locate the active project");
			}
			if (backend == null)
				backend = ProjectManager.GetActiveBackend() as CodeSenseBackend;
			if (backend == null)
			{
				Logger.LogAt(ContextLogger.EntryType.Error, ContextLogger.Component.ProjectBackend, "Cannot find a project that can handle the source file (" + path + ")", DateTime.Now);
				return null;
			}
		}
		return backend.GetTranslationUnit(path, false);
	}

	public IIdeHost IdeServices => m_Ide;

	/// <summary>
	/// A file is accepted if a known backend owns it or if every open project is supported;
	/// IsEngineDisabled overrides both.
	/// </summary>
	public bool IsCompatibleSourceFile(string filepath)
	{
		if (IsEngineDisabled)
			return false;
		var project = ProjectManager.FindBackendForFile(filepath, null);
		if (project != null)
		{
			Logger.Log(ContextLogger.EntryType.Info, ContextLogger.Component.CppFileServiceHook, filepath + " belongs to a compatible project (" + project.ProjectFile + ") and will be handled by our engine", null, null);
			return true;
		}
		if (ProjectManager.AreAllProjectsSupported())
		{
			Logger.Log(ContextLogger.EntryType.Info, ContextLogger.Component.CppFileServiceHook, filepath + " will be handled by Clang IntelliSense because all open projects have it enabled", null, null);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Stops the timer and signals the polling loop first, waits up to one second for the worker
	/// thread before aborting it, then disposes the project registry, closes the engine connection
	/// and finally disposes the transport beneath it.
	/// </summary>
	public void Dispose()
	{
		m_RefreshTimer.Enabled = false;
		m_IsDisposed = true;

		if (m_EngineInitializationThread != null && !m_EngineInitializationThread.Join(1000))
			m_EngineInitializationThread.Abort();

		ProjectManager.Dispose();
		if (EngineHost != null)
			EngineHost.Close();
		m_HostBackend.Dispose();
	}

	public void UnloadProjectFile(string projectFileName)
	{
		ProjectManager.RequestRefresh(projectFileName);
	}

	/// <summary>
	/// Looks up the project's hierarchy by unique name through the IVsSolution service and
	/// re-attaches it in the project registry; failures are only logged.
	/// </summary>
	public void ReattachProject(string projectFileName)
	{
		try
		{
			Microsoft.VisualStudio.Shell.Interop.IVsHierarchy hierarchy;

			if (ErrorHandler.Succeeded(((IVsSolution)new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Dte).GetService(typeof(SVsSolution))).GetProjectOfUniqueName(projectFileName, out hierarchy)))
				ProjectManager.ReattachProject(hierarchy);
		}
		catch (Exception ex)
		{
			Logger.CreateContext(ContextLogger.Component.CppEngine, null, false).TraceError(ex, "while trying to re-attach to project");
		}
	}

	public bool IsSupported => true;

	internal void LogEngineMessage(string line, ContextLogger.EntryType entryType) => Logger.Log(entryType, ContextLogger.Component.CppEngine, line, null, null);

	public void LogMessage(string line) => Logger.Log(ContextLogger.EntryType.Info, ContextLogger.Component.CppEngine, line, null, null);

	public void LogException(Exception ex, string descr) => Logger.Log(ContextLogger.EntryType.Exception, ContextLogger.Component.CppEngine, descr, ex, null);

	public bool IsDebugEnabled => true;

	public void Initialize(IIdeHost ide)
	{
		m_Ide = ide;
	}

	public void SelectSourceLocation(string path, int start, int stop)
	{
		// A start or stop of -1 opens the file without selecting a range.
		m_Ide.OpenView(path, start == -1 || stop == -1 ? null : new TextRange(start, stop), true);
	}

	public bool IsHandleOwned(IntPtr hwnd)
	{
		return m_Ide.ShouldTrack(hwnd);
	}

	/// <summary>
	/// Appends twelve images after whatever the shared list already holds and remembers where they
	/// start; the append order has to match the ImageKind values.
	/// </summary>
	public void SetImageList(ImageList imgs)
	{
		m_ImageOffset = imgs.Images.Count;
		imgs.Images.Add(CppLanguageService.Properties.Resources.file16);  //file
		imgs.Images.Add(CppLanguageService.Properties.Resources.folder16); //folder
		imgs.Images.Add(CppLanguageService.Properties.Resources.bulb16);
		imgs.Images.Add(CppLanguageService.Properties.Resources.reference);
		imgs.Images.Add(CppLanguageService.Properties.Resources.warn16);
		imgs.Images.Add(CppLanguageService.Properties.Resources.snippet16);
		imgs.Images.Add(CppLanguageService.Properties.Resources.package);
		imgs.Images.Add(CppLanguageService.Properties.Resources.event16);
		imgs.Images.Add(CppLanguageService.Properties.Resources.up16orange);
		imgs.Images.Add(CppLanguageService.Properties.Resources.led_green);
		imgs.Images.Add(CppLanguageService.Properties.Resources.filter16);
		imgs.Images.Add(CppLanguageService.Properties.Resources.lock16);
	}

	/// <summary>
	/// If the list held 20 images before SetImageList, ImageKind.Snippet (5) maps to index 25.
	/// </summary>
	public int GetImageIndex(ImageKind offset) => m_ImageOffset + (int)offset;
	public bool IsCodeSenseEnabled => Settings.TypingAssist.InsertBracesAroundSelection;

	internal CppEngineProxy.EngineInfo GetEngineInfo() => EngineHost.Invoke<CppEngineProxy.EngineInfo>(engine => engine.GetEngineInfo(), ToggleState.On);

	/// <summary>
	/// The WPF list is used only when DteMajorVersion is 16 or higher; older versions fall back to
	/// GuiLite.
	/// </summary>
	public CppLanguageServiceSettings.SuggestionListGUIType SuggestionListStyle
	{
		get
		{
			var ret = Settings.CodeCompletion.SuggestionListGUI;
			if (ret == CppLanguageServiceSettings.SuggestionListGUIType.WPF && DteMajorVersion < 16)
				ret = CppLanguageServiceSettings.SuggestionListGUIType.GuiLite;
			return ret;
		}
	}

	/// <summary>
	/// Creates the completion list lazily under m_CompletionLock and applies the completion
	/// preferences once at creation; SetActiveDocument disposes it so the next call rebuilds it
	/// with current settings. If reading the IDE font settings fails, default visual settings are
	/// applied.
	/// </summary>
	internal SmartSuggestionListForm GetCompletionProvider()
	{
		lock (m_CompletionLock)
		{
			if (m_SuggestionList == null)
			{
				var list = m_SuggestionList = new SmartSuggestionListForm(this);
				var prefs = Settings.CodeCompletion.Preferences;
				list.NonInheritedFirst = prefs.PrioritizeNonInherited;
				list.CompatibleFirst = prefs.PrioritizeTypeMatch;
				list.FilterEnabled = prefs.FilterByName;
				list.ShowInaccessible = !prefs.HideInaccessibleEntries;
				CodeCompletionVisualSettings visualSettings = default(CodeCompletionVisualSettings);
				try
				{
					visualSettings = m_Ide.FontsAndColors.GetCompletionVisualSettings();
				}
				catch (Exception ex)
				{
					Logger.CreateContext(ContextLogger.Component.ProjectBackend, null, false).TraceError(ex, "while trying to query default Visual Studio font");
				}
				m_SuggestionList.ApplyVisualSettings(visualSettings);
			}
			return m_SuggestionList;
		}
	}

	/// <summary>
	/// Passes the view but no file node, so no file is touched in the cache and the annotator is
	/// pointed at all Clang projects.
	/// </summary>
	public void SetActiveFile(IVsTextView view, string fileName)
	{
		SetActiveDocument(view, null);
	}

	public bool ShouldParse(ParseReasonWrapper wrapper)
	{
		return false;
	}

	/// <summary>
	/// Raises the suspend count until the returned scope is disposed, so it belongs in a using
	/// block to bring the count back down.
	/// </summary>
	public IDisposable CreateScope()
	{
		return new SuspendScope(this);
	}

	/// <summary>
	/// Switches to a new active document: disposes the completion list, moves the file to the front
	/// of the LRU cache, tears down the old top bar and retargets the annotator to the file or,
	/// with no file, to all Clang projects. It then attaches a new bar if the view has a bar
	/// manager and no host window exists, otherwise leaves it to the timer, and finally records the
	/// file as last active.
	/// </summary>
	internal void SetActiveDocument(IVsTextView viewReserved, LinkedListNode<CppFileSession> sourceFileList)
	{
		lock (m_CompletionLock)
		{
			if (m_SuggestionList != null)
				m_SuggestionList.Dispose();
			m_SuggestionList = null;
		}
		if (sourceFileList != null)
			m_LoadedFiles.Touch(sourceFileList);

		m_TopView = viewReserved;
		// The scope keeps OnSourceBarModelChanged and the timer's annotator update from reacting
		// while the annotator is retargeted; the resulting model is read directly afterwards.
		using (CreateScope())
		{
			if (m_SourceBarSubscription != null)
				m_SourceBarSubscription.Dispose();
			m_SourceBarSubscription = null;
			m_TopSourceBar = null;
			if (m_TopSourceBarWindow != null)
				m_TopSourceBarWindow.Content = null;
			if (sourceFileList != null)
				m_CodeNavigationAnnotator.SetSourceFile(sourceFileList.Value);
			else
				m_CodeNavigationAnnotator.SetProjects(ProjectManager.GetClangProjects());

			var me = m_CodeNavigationAnnotator.Model;

			if (viewReserved != null && me != null)
			{
				var mgr = IdeServices.GetBarManager(viewReserved);
				// When the separate host window exists or no bar manager is available, the bar is
				// left for OnTimer to attach through m_TopSourceBarRequested.
				if (mgr != null && m_TopSourceBarWindow == null)
				{
					m_TopSourceBar = new TopSourceBar { DataContext = me };
					m_SourceBarSubscription = mgr.AttachWpfBar(m_TopSourceBar, true);
				}
				else
					m_TopSourceBarRequested = true;
			}
		}

		if (sourceFileList != null)
		{
			m_LastActiveSourceFile = sourceFileList.Value;
			SourceBarController.SetFilter(sourceFileList.Value.FilePath);
			AnnotationTracker.NotifyFileActivated(sourceFileList.Value);
		}
	}

	/// <summary>
	/// Applies a new top bar model: a null model removes the bar; a different model reuses the
	/// existing bar by swapping its DataContext, or else creates one in the host window or through
	/// the bar manager and sets the retry flag if neither is available. Ignored while a
	/// SuspendScope is open.
	/// </summary>
	void OnSourceBarModelChanged(CodeNavigationAnnotator annotator, ITopSourceBarModel newModel)
	{
		if (m_ActiveCompletionSessions > 0)
			return;
		if (newModel == null)
		{
			if (m_SourceBarSubscription != null)
				m_SourceBarSubscription.Dispose();
			m_SourceBarSubscription = null;
			m_TopSourceBar = null;
			if (m_TopSourceBarWindow != null)
			{
				m_TopSourceBarWindow.Content = null;
				return;
			}
		}
		else
		{
			var prev = m_TopSourceBar;
			// The same model as the current bar leaves everything as it is.
			if (!ReferenceEquals(newModel, prev?.DataContext))
			{
				if (prev == null)
				{
					var mgr = IdeServices.GetBarManager(m_TopView);
					if (m_TopSourceBarWindow != null)
					{
						m_TopSourceBarWindow.Content = m_TopSourceBar = new TopSourceBar { DataContext = newModel };
						return;
					}
					if (mgr != null)
					{
						m_TopSourceBar = new TopSourceBar { DataContext = newModel };
						m_SourceBarSubscription = mgr.AttachWpfBar(m_TopSourceBar, true);
						return;
					}
					m_TopSourceBarRequested = true;
					return;
				}
				prev.DataContext = newModel;
			}
		}
	}

	internal void RemoveFromFileCache(LinkedListNode<CppFileSession> node)
	{
		m_LoadedFiles.Remove(node);
	}

	public bool ReparseOnChange
	{
		set
		{
			var flags = new OptionFlags { IsEnabled = value, ShowHints = value, ShowErrors = value };
			m_Ide.ApplyOptions(flags);
		}
	}

	public IIconMetrics IconMetrics => ErrorIcons;

	/// <summary>
	/// Returns the path with the file name's letter case as stored on disk, by asking the directory
	/// for files matching the name; "c:\src\Main.CPP" becomes "c:\src\main.cpp" if stored that way.
	/// Null, empty and remote paths, missing files and any error leave the path unchanged.
	/// </summary>
	internal static string ResolveFileCase(string path)
	{
		if (string.IsNullOrEmpty(path) || CodeSenseBackend.IsRemotePath(path))
			return path;
		try
		{
			var files = Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path));
			if (files.Length != 0 && StringComparer.InvariantCultureIgnoreCase.Compare(files[0], path) == 0)
				path = files[0];
		}
		catch
		{
		}
		return path;
	}

	public TInterface GetIdeService<TService, TInterface>()
	{
		return (TInterface)m_Ide.GetService(typeof(TService));
	}

	/// <summary>
	/// Queues the callback asynchronously on the captured UI context; it is dropped without notice
	/// if no context was captured.
	/// </summary>
	public void PostToUiThread(ThreadStart callback)
	{
		if (m_MainThreadContext != null)
			m_MainThreadContext.Post(_ => callback(), null);
	}

	/// <summary>
	/// Runs the callback synchronously on the captured UI context and blocks until it finishes;
	/// also does nothing without a context.
	/// </summary>
	public void InvokeOnUiThread(ThreadStart callback)
	{
		if (m_MainThreadContext != null)
			m_MainThreadContext.Send(_ => callback(), null);
	}

	public void EditGlobalSettings()
	{
		VisualGDB.WPF.IntelliSense.GlobalIntelliSenseSettingsWindow.Run(new IntelliSenseSettingsModel(this));
	}

	internal Tracing GetColorizer() => CreateScanner();

	public bool IsDebugging => m_Ide.IsDebugging;

	public void ReportError(Exception ex) => ReportException(ex, true);

	#region CFLAGS management

	public CFLAGSFilters GetCFLAGSFilters()
	{
		var info = CppEngine.ClangEngineTuningInfo.Load();
		return new CFLAGSFilters(info.RelevantCFLAGS, info.RelevantCFLAGSWithArg, info.RelevantCFLAGPrefixes, info);
	}

	#endregion

	#region Code snippets

	/// <summary>
	/// Returns the snippet list, building and caching it on first use. The expansion manager is
	/// fetched once and this service subscribes to its events, so OnAfterSnippetsUpdate and
	/// OnAfterSnippetsKeyBindingChange clear the cache; entries without a shortcut are skipped and
	/// the rest sorted by shortcut with ordinal comparison. On failure the error is logged and the
	/// partial list returned uncached, so the next call retries.
	/// </summary>
	internal IEnumerable<VsExpansion> GetSnippets(CppFileSession session)
	{
		List<VsExpansion> ret = new List<VsExpansion>();
		if (m_Snippets == null)
		{
			using (session.CodeCompletionLog.TraceScope("Retrieving snippet list"))
			{
				try
				{
					if (m_ExpansionManager == null)
					{
						var tm2 = GetIdeService<SVsTextManager, IVsTextManager2>();
						if (tm2 == null)
							return ret;
						tm2.GetExpansionManager(out m_ExpansionManager);
						if (m_ExpansionManager == null)
							return new List<VsExpansion>();

						if (m_ExpansionManager is IConnectionPointContainer cc)
						{
							Guid AdviseSnippetsInterface = typeof(IVsExpansionEvents).GUID;
							cc.FindConnectionPoint(ref AdviseSnippetsInterface, out var cp);
							cp?.Advise(this, out _);
						}
					}
					m_ExpansionManager.EnumerateExpansions(ExpansionEventsInterfaceId, 0, null, 0, 0, 0, out IVsExpansionEnumeration e);
					if (e == null)
						return ret;

					uint fetched = 0, count = 0;
					VsExpansion ExpansionStruct = new VsExpansion();
					// One unmanaged buffer sized for a VsExpansion is reused for every Next call
					// and copied out with PtrToStructure each time.
					IntPtr[] pE = new IntPtr[1];
					pE[0] = Marshal.AllocCoTaskMem(Marshal.SizeOf(ExpansionStruct));
					e.GetCount(out count);
					for (uint i = 0; i < count; i++)
					{
						e.Next(1, pE, out fetched);
						if (fetched > 0)
						{
							ExpansionStruct = (VsExpansion)Marshal.PtrToStructure(pE[0], typeof(VsExpansion));
							if (!string.IsNullOrEmpty(ExpansionStruct.shortcut))
								ret.Add(ExpansionStruct);
						}
					}
					Marshal.FreeCoTaskMem(pE[0]);
					ret.Sort((c, b) => StringComparer.Ordinal.Compare(c.shortcut, b.shortcut));
					m_Snippets = ret;
				}
				catch (Exception ex)
				{
					session.CodeCompletionLog.TraceError(ex, "while trying to enumerate C++ code snippets");
					return ret;
				}
			}
		}
		return m_Snippets ?? new List<VsExpansion>();
	}

	/// <summary>
	/// Snippet change notifications only invalidate the cache; GetSnippets rebuilds it on next use.
	/// </summary>
	public int OnAfterSnippetsKeyBindingChange(uint dwCmd, uint dwKeyBinding, int fBindingAdded)
	{
		m_Snippets = null;
		return VSConstants.S_OK;
	}

	public int OnAfterSnippetsUpdate()
	{
		m_Snippets = null;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// The tooltip is the title and description on separate lines, plus a hint about pressing TAB
	/// twice when RequireExtraTabForSnippets is on.
	/// </summary>
	internal string FormatSnippetTooltip(VsExpansion s)
	{
		if (Settings.CodeCompletion.RequireExtraTabForSnippets)
			return string.Format("{0}\r\n{1}\r\nPress TAB twice to insert snippet", s.title, s.description);
		return string.Format("{0}\r\n{1}\r\n", s.title, s.description);
	}

	#endregion

	/// <summary>
	/// Setting the value saves all settings immediately.
	/// </summary>
	public bool SuspendAnnotations
	{
		get => Settings.CodeJumps.SuspendAnnotations;
		set
		{
			Settings.CodeJumps.SuspendAnnotations = value;
			Settings.Save();
		}
	}

	public string CodeDBSubfolderName => Settings.Indexing.Other.CodeDBFolderName;

	public IFontsAndColorsReader FontsAndColors => m_Ide.FontsAndColors;

	/// <summary>
	/// Offers once per instance to delete the *.cache files under the component model cache folder
	/// for this Visual Studio registry root in local application data; files that cannot be deleted
	/// are skipped, and a restart is requested afterwards.
	/// </summary>
	internal void PromptMefCacheReset()
	{
		if (m_MefCachePromptShown)
			return;
		m_MefCachePromptShown = true;
		if (MessageBox.Show("Cannot connect to the smart tag backend. Do you want to attempt fixing this by resetting the MEF cache?", "Clang IntelliSense", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
		{
			var dte = m_Ide.GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
			foreach (var file in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\VisualStudio\\" + Path.GetFileName(dte.RegistryRoot) + "\\ComponentModelCache", "*.cache", SearchOption.AllDirectories))
			{
				try
				{
					File.Delete(file);
				}
				catch
				{
				}
			}
			MessageBox.Show("MEF cache has been reset. Please restart Visual Studio.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
	}

	public void InvalidateFile(string path)
	{
		ProjectManager.SetPreferredProjectPath(path);
	}

	internal void ApplyFileChange(CodeSenseBackend backend, MultiFileSearchOptions options)
	{
		ProjectManager.OnMultiFileSearchStarting(backend.ProjectFile, options);
	}

	/// <summary>
	/// Asks the engine for its saved state as bytes and decodes it; a missing connection or null
	/// data yields the default state.
	/// </summary>
	internal PersistedEngineState GetPersistedState()
	{
		byte[] data = EngineHost?.Invoke<byte[]>(engine => engine.SaveState(), ToggleState.On);
		if (data == null)
			return default(PersistedEngineState);
		return CppEngineProxy.LoadState(data);
	}

	ICodeSenseSession ICodeSenseFactory.Create(string projectFile, string projectName, SourceFileCollection files, CodeSenseProfile profile, IToolchainProvider2 compilerSettings, IClangCodeSenseCompatibleProject project)
	{
		return new CodeSenseBackend(this, projectName, projectFile, files, profile, compilerSettings, project);
	}

	public void ReparseActiveSourceFileAfterBuild()
	{
		m_LastActiveSourceFile?.Engine?.RequestStateReset();
		m_Ide.Refresh();
	}

	public void SetPaused(bool paused = true)
	{
		m_Ide.SetDebugMode(paused);
	}

	public bool ReplaceBackendForRenamedFile(string oldPath, string newPath)
	{
		return m_Ide.IsSameFile(oldPath, newPath);
	}

	public KeyValuePair<string, string>[] GetBuiltinFormattingStyles()
	{
		return EngineHost.Invoke<KeyValuePair<string, string>[]>(engine => engine.GetBuiltinFormattingStyles(), ToggleState.Off);
	}

	/// <summary>
	/// True when a local path resolves to the same full path as the synchronizer's settings file;
	/// remote paths and any path error give false.
	/// </summary>
	public bool IsMainClangFormatSettingsFile(string path)
	{
		if (CodeSenseBackend.IsRemotePath(path))
			return false;
		try
		{
			return SourceFileUtils.ArePathsEqual(Path.GetFullPath(path), Path.GetFullPath(Host.ClangFormatSettingsSynchronizer.SettingsFilePath));
		}
		catch
		{
			return false;
		}
	}

	public void DisplayFlags(string[] flags)
	{
		var window = new CFLAGSInspectionWindow(flags);
		BackgroundTaskQueue.Instance.GetWindowHost().ShowDialog(window);
	}

	public void ReportLogLine(bool isError, string line)
	{
		ActiveStatus?.LogLineFromArbitraryThread(isError ? ContextLogger.EntryType.Error : ContextLogger.EntryType.Info, ContextLogger.Component.External, line, DateTime.Now, null, null);
	}

	public void ReloadProjects()
	{
		ProjectManager.AddExistingProjects();
	}

	public ICodeMapMenu CodeMapMenu => new CodeMapProvider(this);

	public bool IsBusy => true;

	public bool EnableHeaderDiscovery
	{
		get => Settings.Other.EnableHeaderDiscovery;
		set
		{
			Settings.Other.EnableHeaderDiscovery = value;
			Settings.Save();
		}
	}

	CppProjectEngine.Interfaces.IObservableLanguageServiceStatus ICppLanguageService.ObservableStatus => EngineStatus;

	public SelectionState CurrentSelection => new SelectionState
	{
		isActive = Settings.AdaptiveReparse.Enabled,
		anchor = Settings.AdaptiveReparse.MinDelayAfterTyping,
		end = Settings.AdaptiveReparse.MinInterval,
		start = Settings.AdaptiveReparse.ParseTimeMultiplier
	};

	object ICppLanguageService.CodeAnnotationManager => AnnotationManager;

	public HeaderDiscoveryStateSnapshot HeaderDiscoveryState => m_CodeNavigationAnnotator.HeaderDiscoveryState;

	public IGlobalTopBarModelProvider GlobalTopBarModelProvider { get; set; }

	public int CodeJumpsRelationLimit => Settings.CodeJumps.RelationCountLimit;

	/// <summary>
	/// Extensions without the leading dot; the constructor adds the dot when filling
	/// SourceExtensionFlags.
	/// </summary>
	public static readonly string[] SourceExtensions = new string[] { "cpp", "c", "cc", "cxx", "ino", "cu" };
	public static readonly string[] HeaderExtensions = new string[] { "h", "hpp", "hxx" };
	public static readonly Guid ExpansionEventsInterfaceId = new Guid("{B2F072B0-ABC1-11D0-9D62-00C04FD9DFD9}");

	private bool IsMainThread(System.Threading.Thread thread)
	{
		return thread.ManagedThreadId == m_MainThread.ManagedThreadId;
	}

	/// <summary>
	/// Creates, on the first call only, an always-on-top 800 by 70 window to host the top source
	/// bar, detaches any bar from the bar manager and sets the retry flag so the next timer tick
	/// puts the bar into the window.
	/// </summary>
	private void CreateTopBarHostWindow()
	{
		if (m_TopSourceBarWindow == null)
		{
			m_TopSourceBarWindow = new System.Windows.Window { Width = 800, Height = 70, Title = "Top source bar host" };
			m_TopSourceBarWindow.Show();
			m_TopSourceBarWindow.Topmost = true;
			m_TopSourceBar = null;
			m_SourceBarSubscription?.Dispose();
			m_SourceBarSubscription = null;
			m_TopSourceBarRequested = true;
		}
	}

	/// <summary>
	/// Most-recently-used list of open file sessions; when it grows past the MaximumLoadedFiles
	/// setting the oldest sessions have their caches discarded.
	/// </summary>
	private class LoadedFileCache
	{
		readonly CppLanguageServiceSettings m_Settings;
		LinkedList<CppFileSession> m_Files = new LinkedList<CppFileSession>();

		public LoadedFileCache(CppLanguageServiceSettings settings)
		{
			m_Settings = settings;
		}

		/// <summary>
		/// Moves the node to the front, then trims the tail while the count exceeds the limit, but
		/// never below one entry; with a limit of 3 and list A, B, C, touching a new D gives D, A,
		/// B and discards C's cache. DiscardCache runs outside the lock, and all exceptions are
		/// swallowed.
		/// </summary>
		public void Touch(LinkedListNode<CppFileSession> node)
		{
			try
			{
				var evicted = new List<CppFileSession>(10);
				lock (m_Files)
				{
					// The node is removed only if it belongs to this list, so a node already
					// present moves to the front instead of being added twice.
					if (node.List == m_Files)
						m_Files.Remove(node);
					m_Files.AddFirst(node);
					while (m_Files.Count > 1 && m_Files.Count > m_Settings.Indexing.Other.MaximumLoadedFiles)
					{
						evicted.Add(m_Files.Last.Value);
						m_Files.RemoveLast();
					}
				}

				foreach (var file in evicted)
				{
					try
					{
						file.DiscardCache();
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Removes the node only if it is in this list, so removing twice or removing an unknown
		/// node does nothing.
		/// </summary>
		public void Remove(LinkedListNode<CppFileSession> node)
		{
			lock (m_Files)
			{
				if (node.List == m_Files)
					m_Files.Remove(node);
			}
		}
	}

	/// <summary>
	/// Raises the service's suspend count on creation and lowers it on the first Dispose only; the
	/// interlocked exchange makes repeated Dispose calls harmless.
	/// </summary>
	private class SuspendScope : IDisposable
	{
		private ClangIntelliSenseService m_Service;
		private int m_Disposed;

		public SuspendScope(ClangIntelliSenseService service)
		{
			m_Service = service;
			m_Service.m_ActiveCompletionSessions++;
		}

		public void Dispose()
		{
			if (Interlocked.Exchange(ref m_Disposed, 1) == 0)
				m_Service.m_ActiveCompletionSessions--;
		}
	}

	private class IconIndexMap : IIconMetrics
	{
		public int IconWidth => 0;
		public int IconHeight => 1;
		public int IconPadding => 2;

		public ImageList GetIconList()
		{
			return new ImageList
			{
				ImageSize = new System.Drawing.Size(16, 16),
				Images =
				{
					CppLanguageService.Properties.Resources.doc_err,
					CppLanguageService.Properties.Resources.doc_warn,
					CppLanguageService.Properties.Resources.doc_info
				}
			};
		}
	}

	/// <summary>
	/// Values start at 1 so the colorable-item slot is value - 1; the table length equals the
	/// member count, so a new member needs the next value and a matching registration in the
	/// constructor.
	/// </summary>
	public enum TokenClass
	{
		Identifier = 1,
		Keyword = 2,
		Comment = 3,
		StringLiteral = 4,
		Operator = 5,
		ExcludedCode = 6,
		ClassTemplate = 7,
		Enumerator = 8,
		Field = 9,
		FunctionTemplate = 10,
		Function = 11,
		Label = 12,
		LocalVariable = 13,
		Macro = 14,
		MemberFunction = 15,
		MemberOperator = 16,
		Namespace = 17,
		Parameter = 18,
		StaticField = 19,
		StaticMemberFunction = 20,
		UserType = 21,
		GlobalVariable = 22,
		Constructor = 23,
		TemplateTypeParameter = 24,
		TemplateNonTypeParameter = 25,
		CodeReference = 26,
		CodeReferenceWrite = 27,
		MacroReference = 28,
		Number = 29,
		PreprocessorKeyword = 30,
		XmlDocComment = 31,
	}

	/// <summary>
	/// Offsets that GetImageIndex adds to m_ImageOffset; each value is the position of an image
	/// appended in SetImageList.
	/// </summary>
	public enum ImageKind
	{
		Error = 0,
		Folder = 1,
		Bulb = 2,
		Reference = 3,
		Warning = 4,
		Snippet = 5,
		Package = 6,
		Event = 7,
		UpArrow = 8,
		LedGreen = 9,
		Filter = 10,
		Lock = 11,
	}

	/// <summary>
	/// Supplied to the constructor; this class reads its DTE, argument extractor, control host,
	/// project locator and formatting synchronizer.
	/// </summary>
	public interface IEngineHost
	{
		EnvDTE.DTE DTE { get; }
		IVcProjectLocator VCProjectWrapperFactory { get; }
		IProjectArgumentExtractor ArgExtractor { get; }
		IObservableValue<bool> EnabledByDefault { get; }
		IFormattingSettingsSynchronizer ClangFormatSettingsSynchronizer { get; }
		IAdvancedControlHost AdvancedControlHost { get; }
		IProjectEvents ProjectLoadMonitor { get; }
		ISymbolCacheFile CreateSymbolCacheFile(string path);
	}

	public interface IObservableValue<TValue>
	{
		TValue Value { get; set; }
		event Action<TValue> ValueChanged;
	}

	/// <summary>
	/// Pushes IDE editor preferences into the language settings; SettingsFilePath is what
	/// IsMainClangFormatSettingsFile compares against.
	/// </summary>
	public interface IFormattingSettingsSynchronizer
	{
		string SettingsFilePath { get; }
		void Synchronize(EditorPreferences preferences, CppLanguageServiceSettings settings);
	}

	/// <summary>
	/// Win32 GetModuleHandle, which returns IntPtr.Zero when the named module is not loaded in this
	/// process; CheckVaxWarning uses it to test for a loaded DLL.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Auto)]
	public static extern IntPtr GetModuleHandle(string moduleName);
}
