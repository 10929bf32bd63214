/*
 * Hosts a Clang-based C/C++ language service inside Visual Studio. The constructor builds the
 * inner engine (InnerService) around an InnerHostImpl callback object, loads settings from the
 * per-user registry key and ties them to the IDE's C/C++ options, fills the 31-slot colorable-item
 * table, creates the ClangProjectManager and then publishes itself in ActiveService. Editors reach
 * the engine through CreateSourceFileExtension, which maps a document to a project backend and
 * wraps the opened EditorContext in a CppEditorAdapter; line tokenizing goes through
 * TokenizerAdapter. Work meant for the UI thread is marshalled with the SynchronizationContext
 * captured at construction, and ServiceWrapper stays null until OnWrapperAttached runs. Nested
 * types supply snippet completion items, a documentation catalog refreshed on a background thread,
 * error icons, a custom completion popup and tracking of the active indexing operation.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using CppEngine;
using CppProjectEngine.CodeExplorer;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;
using MeldeTia.Tools;
using Dravidor.GUI.WPF;
using Dravidor.LanguageServices.Interfaces;
using ObroVex.Session;
using GardaTec.Search;
using GardaTec.Suggestions;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.ExtensibilityLinkage.Editors;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.Backend.Packages;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.VSPackage;
using VisualGDB.WPF;
using VisualGDB.WPF.IntelliSense;
using VisualGDB.WPF.SourceBars;
using Color = System.Drawing.Color;
using Dialogs = Dravidor.GUI.Portable.Dialogs;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;

namespace CppLanguageService
{
	[Guid("F92A9961-F535-4F5C-A350-3C929D33C8F8")]
	internal partial class CppLanguageServiceObject : EditorHost, ExtraImageSource, IDisposable, ILanguageServiceExtensions, ICodeSenseProjectHost, IVsExpansionEvents, ICppLanguageService, ICFLAGSDisplayer
	{
		/// <summary>
		/// These names are registered in the constructor for the NormalRef, WriteRef and MacroRef
		/// items, each of which also gets an explicit full background colour.
		/// </summary>
		public const string NormalReferenceColorableItem = "DravidorCppNormalRef";
		public const string WriteReferenceColorableItem = "DravidorCppWriteRef";
		public const string MacroReferenceColorableItem = "DravidorCppMacroRef";
		public const string CppLanguageDisplayName = "C/C++ (gdb)";

		/// <summary>
		/// Returned by Commenter; it gives the line-comment marker together with the block
		/// delimiters and asks for line comments.
		/// </summary>
		readonly CommentSettings _Commenter = new CommentSettings { LineStart = "//", UseLineComments = true, BlockStart = "/*", BlockEnd = "*/" };
		/// <summary>
		/// Indexed by (int)CppTokenColor - 1, so colour value 1 lands in slot 0; the size 31 must
		/// cover the highest colour registered, or the Register methods throw
		/// IndexOutOfRangeException. Slots that are never registered stay null.
		/// </summary>
		readonly ColorableItem2[] _ColorableItems = new ColorableItem2[31];
		/// <summary>
		/// The thread that ran the constructor; GetVsExpansionList compares thread ids with it to
		/// decide whether it must post itself to this thread instead of calling COM directly.
		/// </summary>
		readonly Thread _UIThread;

		internal readonly ClangProjectManager ProjectManager;

		internal readonly ClipboardHistoryManager ClipboardRing;

		/// <summary>
		/// Read by CanHandleCppFile before anything else; while it is true, no file is claimed,
		/// whatever state the projects are in.
		/// </summary>
		public static bool DisabledGlobally;

		public CppLanguageServiceSettings Settings => InnerService.Settings;

		/// <summary>
		/// Short form: the display name equals the item name, both full colours are Color.Empty,
		/// and every source or backup colour name is null.
		/// </summary>
		private void RegisterColor(CppTokenColor color, string name, ColorRole foreground, ColorRole background)
		{
			_ColorableItems[(int) color - 1] = new ColorableItem2(name, name, foreground, background, Color.Empty, Color.Empty,
				ColorFontStyle.Normal, null, null, null);
		}

		/// <summary>
		/// Unlike the other overloads, this passes the item's own name into the two trailing name
		/// slots of ColorableItem2, with the optional backupColor between them. The constructor
		/// uses it for the items named after the IDE's semantic token formats.
		/// </summary>
		private void RegisterMergingCppColor(CppTokenColor color, string name, string displayName, ColorRole foreground = ColorRole.Automatic,
			ColorRole background = ColorRole.Background, string backupColor = null)
		{
			_ColorableItems[(int) color - 1] = new ColorableItem2(name, displayName, foreground, background, Color.Empty, Color.Empty,
				ColorFontStyle.Normal, name, backupColor, name);
		}

		/// <summary>
		/// Full form: sourceVsColor names an existing IDE colour to start from, and the full
		/// colours default to default(Color), which equals Color.Empty.
		/// </summary>
		private void RegisterColor(CppTokenColor color, string name, string displayName, ColorRole foreground = ColorRole.Automatic,
			ColorRole background = ColorRole.Background, string sourceVsColor = null, Color fullForeColor = default, Color fullBackColor = default)
		{
			_ColorableItems[(int) color - 1] = new ColorableItem2(name, displayName, foreground, background, fullForeColor, fullBackColor,
				ColorFontStyle.Normal, sourceVsColor, null, null);
		}

		/// <summary>
		/// Used by ShowWelcomeMessageIfEnabled to test whether a module is already loaded in this
		/// process; IntPtr.Zero means it is not.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr GetModuleHandle(string lpModuleName);

		/// <summary>
		/// Opens the per-user settings key for writing and creates it if it is absent; callers
		/// dispose it. The constructor opens the same path directly.
		/// </summary>
		private RegistryKey GetUserSettingsKey()
		{
			return Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine");
		}

		/// <summary>
		/// Backed by a value in the user key: only an int stored as 0 hides the message. A missing
		/// value, a value of another type or any non-zero int reads as true, and the setter writes
		/// 1 or 0.
		/// </summary>
		internal bool ShowWelcomeMessage
		{
			get
			{
				using (var key = GetUserSettingsKey())
					if (key?.GetValue("ShowWelcomeMessage") is int enabledValue && enabledValue==0)
						return false;
				return true;
			}
			set { using (var key = GetUserSettingsKey()) key.SetValue("ShowWelcomeMessage", value?1:0);}
		}

		/// <summary>
		/// Runs the first-start prompts: the global settings window while ShowWelcomeMessage holds,
		/// then a one-time engine choice dialog when module va_x.dll is loaded. engineEnabled is
		/// passed by ref through both, so the dialog starts from what the settings window left, and
		/// its choice is what the caller gets back.
		/// </summary>
		public void ShowWelcomeMessageIfEnabled(ref bool engineEnabled, string productName)
		{
			// Defaults to showing; only an int value in the key changes it, and 0 means the dialog
			// was already shown.
			bool showVaxWarning = true;

			// Declared with using, so the key stays open until the method returns and the SetValue
			// call inside the dialog block can still use it.
			using var key = GetUserSettingsKey();
			if (key != null && key.GetValue("ShowVAXWarning") is int enabledValue)
				showVaxWarning = enabledValue != 0;

			if (ShowWelcomeMessage)
				GlobalIntelliSenseSettingsWindow.Run(new CodingAssistanceSettingsModel(this), ref engineEnabled);

			// GetModuleHandle returns IntPtr.Zero when the module is absent, so the dialog appears
			// only if the module is loaded and the warning has not been recorded as shown.
			if (showVaxWarning && GetModuleHandle("va_x.dll") != IntPtr.Zero)
			{
				using (var dlg = new EngineSelectionDialog(productName) { UseClangEngine = engineEnabled })
				{
                    dlg.ShowDialogTracked();
					engineEnabled = dlg.UseClangEngine;
					// Writing 0 makes the dialog a one-time event: the next call reads
					// showVaxWarning as false.
					key?.SetValue("ShowVAXWarning", 0);
				}
			}
		}

		/// <summary>
		/// The inner engine created in the constructor; Settings, LogManager and most queries
		/// delegate to it.
		/// </summary>
		public PathUtilities2 InnerService { get; }


		internal VisualGDBPackageCommon.EngineEnabledProperty EnabledByDefault => _Package.CppLanguageServiceEnabledByDefault;

		private readonly VisualGDBPackageCommon _Package;
		public IProjectEvents ProjectLoadMonitor => _Package.ProjectLoadMonitor;
		/// <summary>
		/// Callback handed to InnerService.ConfigureCrashDumpReporting. When the user allows dump
		/// uploads, it creates the dump folder under the data directory and points the factory at a
		/// minidump file there and at the crash reporter executable beside this assembly.
		/// </summary>
		private void ProjectService_ConfigureCrashDumpReporting(CppEngineProxy factory)
		{
			if (Settings.Other.SuggestUploadingCrashDumps)
			{
				var appFolder = Path.Combine(AppHost.DataDirectory, "CppEngineDumps");
				Directory.CreateDirectory(appFolder);

				var exe = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "EngineCrashReporter.exe");
				factory.EnableCrashDumps(appFolder + "\\minidump.dmp", exe);
			}
		}

		public readonly EnvDTE.DTE DTE;
		private CppLanguageServiceObject.InnerHostImpl _InnerHost;
		internal ICppProjectServiceHost InnerHost=> _InnerHost;
		private readonly SynchronizationContext _SyncContext;
		internal readonly IImageListProvider ErrorImageListProvider;
		/// <summary>
		/// Assigned as the last step of the constructor, so it refers to the most recently built
		/// instance once all of its fields are set.
		/// </summary>
		public static CppLanguageServiceObject ActiveService;
		private EnvDTE.DebuggerEvents _DebuggerEventsInstance;
		internal EntryLogger LogManager => InnerService.Log;
		/// <summary>
		/// GetServices(false) may return null, and then this property is null as well.
		/// </summary>
		public AIEngine AIEngine => _Package.Host.GetServices(false)?.aiEngine;

		/// <summary>
		/// Order matters here. _InnerHost must exist before InnerService, which takes it as its
		/// host, and Settings is read through InnerService, so settings are loaded only after it
		/// exists. SynchronizationContext.Current is captured further down, so the object must be
		/// built on the UI thread for BeginInvoke and Invoke to reach that thread.
		/// </summary>
		public CppLanguageServiceObject(VisualGDBPackageCommon package, EnvDTE.DTE dte, bool outOfProcMode, StreamWriter globalLog, EngineFeatures features)
		{
			_Package = package;
			CustomSuggestionPresenterFactory = new SuggestionPresenterFactory(this);

			// Other code holding the same writer can lock it too, which keeps their lines from
			// interleaving with this one.
			if (globalLog != null)
				lock (globalLog)
					globalLog.WriteLine("Initializing CppEngine...");

			_UIThread = Thread.CurrentThread;
			_InnerHost = new InnerHostImpl(this, features);
			InnerService = new PathUtilities2(InnerHost, globalLog, AppHost.GUIService, null, outOfProcMode);
			InnerService.SetLogPrefix("[Clang IntelliSense] ");
			DebugLogger = InnerService.Log.CreateScope(EntryLogger.Component.Editor);
			// When online documentation links are enabled, a DocumentationLocator is added with a
			// download address and a cache path under the data directory; the locator appends
			// ".gz" to that path.
			if (InnerService.Settings.CodeJumps.ShowOnlineDocumentationLinks)
				InnerService.AddDocumentationLocator(new DocumentationLocator("https://symbols.example/hwsupport/symdoc?ver=6.2.0.1", Path.Combine(AppHost.DataDirectory, "DocumentedSymbols.xml")));

			InnerService.ConfigureCrashDumpReporting(ProjectService_ConfigureCrashDumpReporting);

			ClipboardRing = new ClipboardHistoryManager(this);
			Status = new ObservableEngineStatus(this);
			DTE = dte;
			// The text before the first dot is parsed as the major version, e.g. "15.0" gives 15.
			// Text without a dot is parsed whole, and a failed parse leaves VSVersion at 0, which
			// sends the later checks against 14 and 16 down the older branches.
			var versionString = DTE.Version;
			var dotIndex = versionString.IndexOf('.');
			if (dotIndex != -1)
				versionString = versionString.Substring(0,dotIndex);
			int.TryParse(versionString, out VSVersion);

			// A failure while loading settings is logged and swallowed, so construction continues
			// with whatever settings were already in place.
			try
			{
				using (var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine"))
					RegistryPersistence.LoadFromRegistry(Settings, key, typeof(CppEngine.Statements.StatementFormattingSettings).Assembly);
				// From major version 14 the IDE's C/C++ options are synced from the roaming
				// ApplicationPrivateSettings key; earlier versions use the Languages key, and the
				// boolean flag differs between the two.
				if (VSVersion >= 14)
					Settings.AttachToVsProperties(new RegistrySettingsSynchronizer(DTE.RegistryRoot + @"\ApplicationPrivateSettings\LanguageService\C/C++\Roaming", Settings, true));
				else
					Settings.AttachToVsProperties(new RegistrySettingsSynchronizer(DTE.RegistryRoot + @"\Languages\Language Services\C/C++", Settings, false));
			}
			catch (Exception ex)
			{
				LogManager.CreateScope(EntryLogger.Component.Editor).LogException(ex, "while trying to load settings");
			}

			// Parse requests go through a dispatcher to a handler bound to the inner engine.
			Parser = new ParseRequestDispatcher(new ParseRequestHandler(InnerService));
			// Keeping the DebuggerEvents object in a field holds a reference to it for the
			// lifetime of this service.
			_DebuggerEventsInstance = DTE.Events.DebuggerEvents;
			_SyncContext = SynchronizationContext.Current;
			ErrorImageListProvider = new ErrorImageProvider();
			// Each call fills slot (int)color - 1 of _ColorableItems. The plain lexical colours
			// come first, followed by the items named after the IDE's semantic token formats.
			RegisterColor(CppTokenColor.Identifier, "Identifier", ColorRole.PlainTextForeground, ColorRole.Background);
			RegisterColor(CppTokenColor.Keyword, "Keyword", ColorRole.Blue, ColorRole.Background);
			RegisterColor(CppTokenColor.PreprocessorKeyword, "Preprocessor Keyword", ColorRole.Blue, ColorRole.Background);
			RegisterColor(CppTokenColor.XMLDocComment, "XML Doc Comment", ColorRole.DarkGreen, ColorRole.Background);
			RegisterColor(CppTokenColor.Number, "Number", ColorRole.PlainTextForeground, ColorRole.Background);
			RegisterColor(CppTokenColor.Comment, "Comment", ColorRole.DarkGreen, ColorRole.Background);
			RegisterColor(CppTokenColor.String, "String", ColorRole.Maroon, ColorRole.Background);
			RegisterColor(CppTokenColor.Operator, "Operator", ColorRole.PlainTextForeground, ColorRole.Background);
			RegisterColor(CppTokenColor.ExcludedCode, "Excluded Code", ColorRole.DarkGray, ColorRole.Background);
			
			RegisterMergingCppColor(CppTokenColor.ClassTemplate, "CppClassTemplateSemanticTokenFormat", "C++ Class Templates", ColorRole.Aquamarine);
			RegisterMergingCppColor(CppTokenColor.Enum, "CppEnumSemanticTokenFormat", "C++ Enumerators");
			RegisterMergingCppColor(CppTokenColor.Field, "CppMemberFieldSemanticTokenFormat", "C++ Fields");
			RegisterMergingCppColor(CppTokenColor.FunctionTemplate, "CppFunctionTemplateSemanticTokenFormat", "C++ Function Templates", ColorRole.Maroon);
			RegisterMergingCppColor(CppTokenColor.Function, "CppFunctionSemanticTokenFormat", "C++ Functions", ColorRole.Maroon);
			RegisterMergingCppColor(CppTokenColor.Label, "CppLabelSemanticTokenFormat", "C++ Labels");
			RegisterMergingCppColor(CppTokenColor.LocalVariable, "CppLocalVariableSemanticTokenFormat", "C++ Local Variables");
			RegisterMergingCppColor(CppTokenColor.Macro, "CppMacroSemanticTokenFormat", "C++ Macros", ColorRole.Purple);
			RegisterMergingCppColor(CppTokenColor.MemberFunction, "CppMemberFunctionSemanticTokenFormat", "C++ Member Functions", ColorRole.Maroon);
			RegisterMergingCppColor(CppTokenColor.MemberOperator, "CppMemberOperatorSemanticTokenFormat", "C++ Member Operator Functions", ColorRole.Aquamarine, backupColor: "CppTypeSemanticTokenFormat");
			RegisterMergingCppColor(CppTokenColor.Namespace, "CppNamespaceSemanticTokenFormat", "C++ Namespaces");
			RegisterMergingCppColor(CppTokenColor.Parameter, "CppParameterSemanticTokenFormat", "C++ Parameters", ColorRole.DarkGray);
			RegisterMergingCppColor(CppTokenColor.StaticField, "CppStaticMemberFieldSemanticTokenFormat", "C++ Static Fields");
			RegisterMergingCppColor(CppTokenColor.StaticFunction, "CppStaticMemberFunctionSemanticTokenFormat", "C++ Static Member Functions", ColorRole.Maroon);
			RegisterMergingCppColor(CppTokenColor.Type, "CppTypeSemanticTokenFormat", "C++ User Types", ColorRole.Aquamarine);
			RegisterMergingCppColor(CppTokenColor.GlobalVariable, "CppGlobalVariableSemanticTokenFormat", "C++ Variables");
			// Constructors and destructors and the two kinds of template parameter get names of
			// their own but start from an existing IDE format, e.g. TypeParam starts from
			// CppParameterSemanticTokenFormat.
			RegisterColor(CppTokenColor.Structor, "DravidorCppStructors", "C++ Constructors and Destructors", ColorRole.Maroon, ColorRole.Background, "CppFunctionSemanticTokenFormat");
			RegisterColor(CppTokenColor.TypeParam, "DravidorCppTypeParams", "C++ Template Type Parameters", ColorRole.Aquamarine, ColorRole.Background, "CppParameterSemanticTokenFormat");
			RegisterColor(CppTokenColor.ValueParam, "DravidorCppNonTypeParams", "C++ Template Non-Type Parameters", ColorRole.DarkGray, ColorRole.Background, "CppParameterSemanticTokenFormat");
			// Besides the colour roles, the reference-highlight items carry explicit full
			// background colours.
			RegisterColor(CppTokenColor.NormalRef, NormalReferenceColorableItem, "Code reference", ColorRole.PlainTextForeground, ColorRole.Yellow, fullBackColor:Color.FromArgb(253,251,172));
			RegisterColor(CppTokenColor.WriteRef, WriteReferenceColorableItem, "Code reference (write)", ColorRole.PlainTextForeground, ColorRole.Red, fullBackColor: Color.FromArgb(253, 174, 172));
			RegisterColor(CppTokenColor.MacroRef, MacroReferenceColorableItem, "Code reference (C/C++ macro)", ColorRole.PlainTextForeground, ColorRole.DarkGray, fullBackColor: Color.FromArgb(212, 212, 212));

			ProjectManager = new ClangProjectManager(this, DTE, new CodeSenseProfileProvider(package.Host), this);
			// Any change to the set of projects is forwarded to the inner engine as an empty
			// change notification.
			ProjectManager.ProjectsChanged += delegate { _InnerHost.NotifyChanged(new ServerEventArgs.EmptyEventArgs()); };
			ActiveService = this;
		}


		/// <summary>
		/// Negative values, including the -1 defaults, are clamped to 0, so GoTo(file) opens at the
		/// start of the file; OpenLocation passes an invalid range for -1 instead.
		/// </summary>
		public void GoTo(string includedFile, int line = -1, int col = -1)
		{
			line = Math.Max(line, 0);
			col = Math.Max(col, 0);
			ServiceWrapper.OpenSourceFile(includedFile, SourceRange.MakeSingleLine(line, col, col), true, false);
		}

		/// <summary>
		/// Builds a one-off formatting engine from styleContents instead of the configured style
		/// and computes the formatting changes for the file through EditorContext.
		/// </summary>
		public List<TextChange> FormatSourceFileUsingCustomStyle(EditorSession editor, string filePath, string styleContents)
		{
			PendingWork.Note("Translate char to byte offsets in DoComputeFormattingChangesUsingClang");
			return EditorContext.FormatSourceFile(InnerService.CreateCustomFormattingEngine(styleContents), filePath, editor, default(SourceRange), false);
		}

		public SymbolOperationHostAdapterImpl SymbolOperationHostAdapter { get; } = new SymbolOperationHostAdapterImpl();

		public void AssertMainThread()
		{

		}

		internal ICodeExplorerController CodeExplorerController => InnerService.GetCodeExplorerController();

		/// <summary>
		/// The engine's own IDE sync runs first. The clang-format file is then synced from the
		/// wrapper's Preferences only when SynchronizeVSSettings is set, which needs ServiceWrapper
		/// to be attached.
		/// </summary>
		public void SynchronizeSettingsWithVSSettings()
		{
			Settings.SynchronizeWithVsSettings();
			if (Settings.FormattingEngine.SynchronizeVSSettings)
			{
				var visualCppOptions = ((IServiceHost)ServiceWrapper).Preferences;
				ClangFormatSettingsSynchronizer.SynchronizeSettings(visualCppOptions, Settings);
			}
		}

		public bool IsSupportedFileExtension(string extensionWithDot) => InnerService.IsCodeSenseableExtension(extensionWithDot);
		public bool IsSourceFileExtension(string extensionWithDot) => InnerService.IsSourceFileExtension(extensionWithDot);

		public IParser Parser { get; }
		public CommentSettings Commenter => _Commenter;
		public ColorableItem2[] ColorableItems => _ColorableItems;

		/// <summary>
		/// Each call returns a new adapter around a new tokenizer wrapper; the only state carried
		/// between lines is the ref int the caller passes back in.
		/// </summary>
		public ITokenizer GetTokenizer() 
			=> new TokenizerAdapter(new CppTokenizerWrapper(InnerService));

		/// <summary>
		/// Adapts the engine tokenizer to the editor's line-at-a-time interface: the caller keeps
		/// the per-line state value and hands it back for the next line.
		/// </summary>
		public class TokenizerAdapter : LineTokenizer, ITokenizer
		{
			CppTokenizerWrapper _Tokenizer;
			public TokenizerAdapter(CppTokenizerWrapper cppTokenizerWrapper)
			{
				_Tokenizer = cppTokenizerWrapper;
			}

			/// <summary>
			/// Plain entry point: line number -1 and normal mode rather than watch-window mode.
			/// </summary>
			public IEnumerable<NativeTokenInfo> TokenizeLine(ITextBuffer2 textBuffer, string line, ref int state, ISourceFile sourceFile)
				=> TokenizeLineEx(textBuffer, -1, line, ref state, sourceFile, false);

			public IEnumerable<NativeTokenInfo> TokenizeLineEx(ITextBuffer2 textBuffer, int lineNumber, string lineText, ref int state, ISourceFile sourceFile, bool isWatchWindow)
			{
				// An editor context is passed only when the source file is a CppEditorAdapter,
				// otherwise null; watch-window mode sets the WatchWindowMode flag, and the flags
				// are otherwise 0.
				var request = new TokenizationRequestWithDynamicName(textBuffer, lineText, lineNumber, (sourceFile as CppEditorAdapter)?.EditorContext, null, isWatchWindow ? TokenizationRequestFlags.WatchWindowMode : 0);
				return _Tokenizer.Tokenize(request, ref state, autoGenerateTokenSpans: true).GetTokens();
			}

			/// <summary>
			/// A request subclass that asks the text buffer for its document path on every read of
			/// FilePath, so the path is whatever the buffer reports at that moment.
			/// </summary>
			private class TokenizationRequestWithDynamicName : TokenizationRequest
			{
				readonly ITextBuffer2 _TextBuffer;
				public TokenizationRequestWithDynamicName(ITextBuffer2 textBuffer, string lineText, int lineNumber, EditorContext sourceObject, ParseResult? lastParseResult, TokenizationRequestFlags flags) : base(lineText, lineNumber, sourceObject, lastParseResult, flags)
				{
					_TextBuffer = textBuffer;
				}
				public override DocumentPath FilePath => new DocumentPath(_TextBuffer.GetDocumentPath());
			}

		}

		public string Name => "C/C++ (VisualGDB)";

		public string FormatFilterList => "C/C++ files\n*.c;*.cpp;*.cc;*.cxx\n";

		/// <summary>
		/// Resolution order: an explicit ProjectPath from the per-file overrides, matched against
		/// the engine's projects; then the backend the manager finds for the file; then the first
		/// of the IDE's active solution projects; then the manager's active backend. Returns null
		/// when none of these yields a CodeSenseProjectWrapper.
		/// </summary>
		ProjectCodeSense LookupProject(string fullPath, OpenOptions overrides)
		{
			if (overrides?.ProjectPath != null)
			{
				// This is an ordinal string ==, so a path that differs in case or separators does
				// not match, and the search falls through to the next steps.
				var rq = InnerService.GetProjects().FirstOrDefault(p => p.ProjectPath == overrides.ProjectPath);
				if (rq != null)
					return rq;
			}

			CodeSenseProjectWrapper proj = ProjectManager.FindBackend(fullPath, null, null) as CodeSenseProjectWrapper;

			if (proj == null)
			{
				try
				{
					// Only the first active project is tried, and any COM failure is logged and
					// skipped.
					var active = (object[])DTE.ActiveSolutionProjects;
					if (active != null && active.Length > 0 && active[0] is EnvDTE.Project proj2)
						proj = ProjectManager.GetBackend(proj2.FullName, true) as CodeSenseProjectWrapper;
				}
				catch (Exception ex)
				{
					LogException(ex, "while trying to locate the active project");
				}
			}
			if (proj == null)
				proj = ProjectManager.GetActiveBackend() as CodeSenseProjectWrapper;

			return proj?.backend;
		}

		/// <summary>
		/// Returns null for a missing handle, for a handle without a full path, or when no project
		/// is found (logged as an error); otherwise the chosen project opens the file with any
		/// per-file overrides.
		/// </summary>
		EditorContext DoCreateSource(IDocumentHandle2 context)
		{
			if (context == null || context.Path.FullPath == null)
				return null;
			var overrides = InnerService.AdvancedSettings.LookupOverridesForSource(context.Path.FullPath);
			var proj = LookupProject(context.Path.FullPath, overrides);
			if (proj == null)
			{
				LogManager.WriteEntryAt(EntryLogger.EntryType.Error, EntryLogger.Component.ProjectLifetimeTracker, "Cannot find a project that can handle the source file (" + context.Path + ")", DateTime.Now);
				return null;
			}

			// Secondary opening is allowed only from major IDE version 14.
			var allowSecondary = VSVersion >= 14;

			return proj.OpenSourceFile(context,allowSecondary, overrides);
		}

		public ISourceFile CreateSourceFileExtension(IDocumentHandle2 context)
		{
			// A null here means the editor gets no extension for this document.
			var newfile = DoCreateSource(context);
			if (newfile == null)
				return null;
			return new CppEditorAdapter(this, newfile);
		}

		public VisualGdbLanguageService ServiceWrapper { get; private set; }

		/// <summary>
		/// A file is claimed when it resolves to a compatible project, or failing that when every
		/// open project has a backend; each positive outcome is logged with its reason. The global
		/// disable flag overrides both.
		/// </summary>
		public bool CanHandleCppFile(string fn)
		{
			if (DisabledGlobally)
				return false;

			// Collects text from the resolution attempt, which is written into the log line on
			// success.
			StringBuilder messages = new StringBuilder();
			if (ProjectManager.TryResolveProjectPath(fn, out var name, messages))
			{
				LogManager.WriteEntry(EntryLogger.EntryType.Info, EntryLogger.Component.CppFileServiceHook, $"{fn} belongs to a compatible project ({name} {messages}) and will be handled by our engine", null, null);
				return true;
			}
			if (ProjectManager.AllProjectsHaveBackends())
			{
				LogManager.WriteEntry(EntryLogger.EntryType.Info, EntryLogger.Component.CppFileServiceHook, fn + " will be handled by Clang IntelliSense because all open projects have it enabled", null, null);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The project manager is disposed before the inner engine.
		/// </summary>
		public void Dispose()
		{
			ProjectManager.Dispose();
			InnerService.Dispose();
		}

		public void InvalidateProjectConfiguration(string fullProjectPath)
		{
			ProjectManager.MarkProjectForRecheck(fullProjectPath);
		}

		/// <summary>
		/// Looks the project up by its unique name through the IDE's solution service and refreshes
		/// it in the manager when the lookup succeeds; exceptions, including failed casts, are
		/// logged.
		/// </summary>
		public void ReattachToProject(string projectPath)
		{
			try
			{
				// DTE is cast to the OLE service provider so that IVsSolution can be requested
				// from it.
				var sp = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)(object)DTE);
				var sln = (IVsSolution) sp.GetService(typeof (SVsSolution));
				if (ErrorHandler.Succeeded(sln.GetProjectOfUniqueName(projectPath, out var hierarchy)))
					ProjectManager.RefreshProject(hierarchy);
			}
			catch (Exception ex)
			{
				LogManager.CreateScope(EntryLogger.Component.Editor).LogException(ex, "while trying to re-attach to project");
			}
		}
		public ILogger DebugLogger { get; }

		public void LogException(Exception ex, string info)
		{
			LogManager.WriteEntry(EntryLogger.EntryType.Exception, EntryLogger.Component.Editor, info, ex, null);
		}

		public bool SupportsExtendedCompletionInterfaces => true;

		/// <summary>
		/// Sets ServiceWrapper; OpenLocation, ThemeWindow, GetService, IsDebugging and the host
		/// callbacks dereference it, so they need this call first.
		/// </summary>
		public void OnWrapperAttached(VisualGdbLanguageService wrapper)
		{
			ServiceWrapper = wrapper;
		}

		public void OpenLocation(string fileName, int line, int col)
		{
			// A line or column of -1 means no position, and the file opens with
			// SourceRange.Invalid; otherwise the range is an empty span at that point.
			ServiceWrapper.OpenSourceFile(fileName, line == -1 || col == -1 ? SourceRange.Invalid : new SourceRange(new SourceCoordinates(line, col), new SourceCoordinates(line, col)), true, false);
		}

		public bool ThemeWindow(IntPtr hwnd)
		{
			return ServiceWrapper.ThemeWindow(hwnd);
		}

		public ExtraImageEnum[] ExtraImageEnumsForImageList
		{
			get
			{
				return new ExtraImageEnum[] { IconCatalog.SpecialCategoryImages(), IconCatalog.OverlayImages() };
			}
		}

		public bool SupportAutoBracesAroundSelection => Settings.TypingAssist.InsertBracesAroundSelection;

		/// <summary>
		/// The async list requested in settings falls back to the Advanced list before major
		/// version 16. For example, VSVersion 15 with VS2019Async yields Advanced, which also
		/// enables SuggestionPresenterFactory.
		/// </summary>
		public CppLanguageServiceSettings.SuggestionListGUIType EffectiveSuggestionListGUI
		{
			get
			{
				var rq = Settings.CodeCompletion.SuggestionListGUI;
				if (rq == CppLanguageServiceSettings.SuggestionListGUIType.VS2019Async)
				{
					if (VSVersion < 16)
						rq = CppLanguageServiceSettings.SuggestionListGUIType.Advanced;
				}
				return rq;
			}
		}

		public bool ShouldCancelParse(ParseReasonWrapper reason) => false;
		public IDisposable SuppressTopLevelBarChanges() => InnerService.CreateEditBlock();

		/// <summary>
		/// Write-only: one flag switches warnings, messages and errors together in the error list.
		/// </summary>
		public bool ShowIntelliSenseErrors
		{
			set { ServiceWrapper.ApplyErrorListSettings(new ErrorListSettings { ShowWarnings = value, ShowMessages = value, ShowErrors = value }); }
		}

		public IImageListProvider ImageListProvider => ErrorImageListProvider;

		/// <summary>
		/// Asks the wrapper for service type _Service and casts the result to _Interface; the cast
		/// throws when the service is not of that type.
		/// </summary>
		public _Interface GetService<_Service, _Interface>() => (_Interface)ServiceWrapper.GetService(typeof(_Service));

		/// <summary>
		/// Posts op to the captured context without waiting; if no context was captured, the
		/// operation is dropped.
		/// </summary>
		public void BeginInvoke(ThreadStart op)
		{
			_SyncContext?.Post((object o) => op(), null);
		}
		/// <summary>
		/// Runs op synchronously on the captured context; it is likewise skipped when no context
		/// was captured.
		/// </summary>
		public void Invoke(ThreadStart op)
		{
			_SyncContext?.Send((object o) => op(), null);
		}

		public void EditGlobalSettings() => GlobalIntelliSenseSettingsWindow.Run(new CodingAssistanceSettingsModel(this));

		/// <summary>
		/// Returns the display name of the first entity referenced at the position. It returns null
		/// when there is no file name, no known source, no reference, or an exception, which is
		/// logged.
		/// </summary>
		public string TryGetExpressionFQN(string fileName, int line, int col, string lineContents)
		{
			try
			{
				if (fileName == null)
					return null;
				var source = InnerService.GetSource(fileName);
				if (source == null)
					return null;

				if (lineContents != null)
				{
					// Moves col left while it points at an identifier character and stops at
					// column 0 or at the first non-identifier character; a col at or past the line
					// end is left as it is. E.g. "a.foo" with col 4 steps through 3 and 2 and ends
					// at 1, the '.'.
					for (;col < lineContents.Length && col > 0 && Lexer2.IsIdentifierChar(lineContents[col]); col--)
					{
					}
				}

				var refs = source.FindReferences(new SourceCoordinates(line, col), Lexer2.TokenType.Identifier, null, true, ReferenceFilter.None, default(FindOptions), true, EditorContext.ReferenceMode.IncludeReferencingFile);
				// A null refs makes the comparison false, so a missing result also gives null.
				return refs?.Length > 0 ? refs[0].Entity.ToDisplayString() : null;
			}
			catch (Exception ex)
			{
				LogManager.CreateScope(EntryLogger.Component.TokenTagger).LogException(ex,  "while trying to extract full expression name");
				return null;
			}
		}

		public bool IsDebugging => ServiceWrapper.IsDebugging;

		/// <summary>
		/// Callable from any thread; routes an engine output line to Status as an Error or an Info
		/// entry.
		/// </summary>
		public void ReportLogLine(bool isError, string line)
		{
			Status?.LogLineFromArbitraryThread(isError ? EntryLogger.EntryType.Error : EntryLogger.EntryType.Info, EntryLogger.Component.RemotingEngine, line, DateTime.Now, null, null);
		}

		/// <summary>
		/// Solution projects are loaded here rather than in the constructor.
		/// </summary>
		public void PerformDelayedInitialization()
		{
			ProjectManager.LoadSolutionProjects();
		}

		public ICodeMapBackend CodeMapBackend => new CodeMapCommandProvider(this);

		public bool SupportsSecondaryParsingThread => true;

		/// <summary>
		/// Builds a new options object from the current adaptive-reparse settings on each read, so
		/// a later change to the settings shows on the next read.
		/// </summary>
		public AdaptiveReparseOptions AdaptiveReparseSettings => new AdaptiveReparseOptions { ModificationIdleTimeout = Settings.AdaptiveReparse.MinDelayAfterTyping, Ratio = Settings.AdaptiveReparse.ParseTimeMultiplier, MinCheckDelayMs = Settings.AdaptiveReparse.ExtraDelay, AbsoluteDelayThreshold = Settings.AdaptiveReparse.MinInterval, Enabled = Settings.AdaptiveReparse.Enabled};

		IObservableLanguageServiceStatus ICppLanguageService.ObservableStatus => Status;
		public readonly ObservableEngineStatus Status;


		/// <summary>
		/// Set in the finally block of each UI-thread enumeration in GetVsExpansionList; callers on
		/// other threads wait on it for up to 500 ms.
		/// </summary>
		readonly ManualResetEvent _CachedExpansionListLoaded = new ManualResetEvent(false);
		/// <summary>
		/// Sorted snippet items. Both snippet-change callbacks reset it to null, so the next
		/// request enumerates again.
		/// </summary>
		List<ILimitBase> _CachedExpansionList;
		/// <summary>
		/// Obtained on the first UI-thread enumeration, at which point this object is also
		/// subscribed to the manager's expansion events.
		/// </summary>
		IVsExpansionManager _ExpansionManager;
		public readonly int VSVersion;

		/// <summary>
		/// On another thread, the method posts itself to the UI thread, waits up to 500 ms and
		/// returns the cache or an empty list. On the UI thread, it enumerates the IDE's snippets,
		/// keeps those with a shortcut, sorts them ordinally and caches them. A filled cache is
		/// returned directly.
		/// </summary>
		internal IEnumerable<ILimitBase> GetVsExpansionList()
		{
			var items = new List<ILimitBase>();
			if (_CachedExpansionList == null)
			{
				var log = LogManager.CreateScope(EntryLogger.Component.UserInterface);

				if (Thread.CurrentThread.ManagedThreadId != _UIThread.ManagedThreadId)
				{
					// The posted call runs the UI-thread branch later; its return value is
					// discarded, and only the cache it fills matters.
					BeginInvoke(() => GetVsExpansionList());
					_CachedExpansionListLoaded.WaitOne(500);
					return _CachedExpansionList ?? items;
				}

				using (log.BeginOperation("Retrieving snippet list", -1, ScopeOptions.None))
				{
					try
					{
						if (_ExpansionManager == null)
						{
							var textManager2 = GetService<SVsTextManager, IVsTextManager2>();
							if (textManager2 == null)
								return items;
							textManager2.GetExpansionManager(out _ExpansionManager);
							if (_ExpansionManager == null)
								return new List<ILimitBase>();
							// Subscribing to IVsExpansionEvents routes OnAfterSnippetsUpdate and
							// OnAfterSnippetsKeyBindingChange to this object, and both clear the
							// cache.
							if (_ExpansionManager is IConnectionPointContainer container)
							{
								var vsExpansionEvents = typeof(IVsExpansionEvents).GUID;
								container.FindConnectionPoint(ref vsExpansionEvents, out var connectionPoint);
								if (connectionPoint != null)
								{
									connectionPoint.Advise(this, out var cookie);
								}
							}
						}

						IVsExpansionEnumeration expansionEnumerator = null;
						// Snippets are listed for the GUID of the ToolWindowMarker type.
						_ExpansionManager.EnumerateExpansions(typeof(ToolWindowMarker).GUID, 0, null, 0, 0, 0, out expansionEnumerator);
						if (expansionEnumerator == null)
							return items;
						uint count = 0, fetched = 0;
						VsExpansion expansion = new VsExpansion();
						// One unmanaged buffer sized for a VsExpansion is reused for every Next
						// call; PtrToStructure copies each fetched item out before the next call
						// overwrites it.
						var buffer = new IntPtr[] { Marshal.AllocCoTaskMem(Marshal.SizeOf(expansion)) };
						expansionEnumerator.GetCount(out count);
						for (uint i = 0; i < count; i++)
						{
							expansionEnumerator.Next(1, buffer, out fetched);
							if (fetched > 0)
							{
								expansion = (VsExpansion)Marshal.PtrToStructure(buffer[0], typeof(VsExpansion));
								// Snippets without a shortcut are skipped, because the shortcut
								// becomes the completion text.
								if (!String.IsNullOrEmpty(expansion.shortcut))
									items.Add(new SnippetSuggestion(expansion, this));
							}
						}

						Marshal.FreeCoTaskMem(buffer[0]);
						// Ordinal comparison sorts by code point, so upper-case shortcuts sort
						// before lower-case ones, e.g. "For" before "for".
						items.Sort((a, b) => StringComparer.Ordinal.Compare(a.Text, b.Text));
						_CachedExpansionList = items;
					}
					catch (Exception ex)
					{
						log.LogException(ex, "while trying to enumerate C++ code snippets");
						return items;
					}
					finally
					{
						_CachedExpansionListLoaded.Set();
					}
				}
			}


			// If the cache is still null here, an empty array is returned.
			if (_CachedExpansionList == null)
			{
				return new ILimitBase[0];
			}
			else
			{
				return _CachedExpansionList;
			}
		}
		/// <summary>
		/// A completion item for one IDE snippet: its text is the shortcut, its description shows
		/// the title and description, and committing it inserts the snippet.
		/// </summary>
		public class SnippetSuggestion : CompletionItemBase, ISuggestionCommit, ILimitBase
		{
			readonly CppLanguageServiceObject _Service;
			public VsExpansion Expansion;

			public SnippetSuggestion(VsExpansion expansion, CppLanguageServiceObject service) : base(expansion.shortcut, SpecialCategoryIcon.Snippet)
			{
				_Service = service;
				Expansion = expansion;
			}

			public override CompletionDescription BuildDescription(CompletionContext flags)
			{
				string text;
				// With RequireExtraTabForSnippets set, the description adds a hint that TAB must
				// be pressed twice.
				if (_Service.Settings.CodeCompletion.RequireExtraTabForSnippets)
				{
					text = $"{Expansion.title}\r\n{Expansion.description}\r\nPress TAB twice to insert snippet";
				}
				else
				{
					text = $"{Expansion.title}\r\n{Expansion.description}\r\n";
				}
				return RichTextLine.FromPlainText(text);
			}

			/// <summary>
			/// Inserts only when the snippet has a path and the session was triggered by Tab or
			/// Enter ('\r'); any other trigger commits nothing. The extra-tab setting is passed
			/// through to InsertSnippet.
			/// </summary>
			public void Commit(CompletionSession2 cctx, SourceRange range)
			{
				if (Expansion.path != null)
				{
					if (cctx.InitialTriggerCharacter == '\t' || cctx.InitialTriggerCharacter == '\r')
					{
						cctx.InsertSnippet(Expansion, range, _Service.Settings.CodeCompletion.RequireExtraTabForSnippets);
					}
				}
			}
		}

		/// <summary>
		/// Both callbacks return 0 (S_OK) and only drop the cache; the list is rebuilt on the next
		/// request.
		/// </summary>
		public int OnAfterSnippetsKeyBindingChange(uint dwCmdGuid, uint dwCmdId, int fBound)
		{
			_CachedExpansionList = null;
			return 0;
		}

		public int OnAfterSnippetsUpdate()
		{
			_CachedExpansionList = null;
			return 0;
		}

		/// <summary>
		/// Maps symbols to documentation URLs from a catalog held in a gzip file on disk. Lookups
		/// do not wait on the network: about once an hour they start a background thread that
		/// downloads the file when it is over 7 days old and reloads it when its time is newer than
		/// the loaded one. Until a catalog is loaded, lookups return empty summaries.
		/// </summary>
		public class DocumentationLocator : ISymbolDocumentationLocator
		{
			private string _URL;
			string _CompressedCatalogFileName;
			DateTime _LastCheckTime, _LoadedCatalogTimestamp;
			DocumentedSymbolCatalog _Catalog;
			Thread _UpdateThread;
			const string GZipExtension = ".gz";
			public DocumentationLocator(string url, string cacheFileName)
			{
				_URL = url;
				// The stored name is the given cache path with ".gz" appended.
				_CompressedCatalogFileName = cacheFileName + GZipExtension;
			}

			/// <summary>
			/// Returns an empty summary when fqn is null, the project or its type is missing, the
			/// type has no primary target, no catalog is loaded yet, or no matching set holds the
			/// symbol.
			/// </summary>
			public DocumentationSummary LookupDocumentationURL(ProjectCodeSense project, Localizer fqn, SymbolKind tokenType)
			{
				ProjectTypeSummary profile = project?.ProjectType;
				if (fqn == null || profile == null || profile.PrimaryTargetID==null)
					return new DocumentationSummary();

				// _LastCheckTime starts at DateTime.MinValue, so the first lookup starts an
				// update; the thread body then stamps it, which gives roughly one attempt per
				// hour.
				if ((DateTime.Now - _LastCheckTime).TotalHours > 1)
				{
					// The lock together with the IsAlive test keeps two lookups from starting
					// concurrent update threads.
					lock (this)
					{
						if (_UpdateThread?.IsAlive != true)
						{
							_UpdateThread = new Thread(UpdateThreadBody);
							_UpdateThread.Start();
						}
					}
				}
				// The catalog is read once into a local, because the update thread may replace
				// _Catalog at any time.
				var catalog = _Catalog;
				if (catalog == null)
					return new DocumentationSummary();

				// The matching sets are computed once per project and stored on it through
				// SetSupportAssemblies, so later lookups skip GetMatchingSets; a stored object of
				// another type casts to null and is replaced.
				var sets = project.GetSupportAssemblies() as DocumentedSymbolCatalog.DocumentedSymbolSet[];
				if (sets == null)
					project.SetSupportAssemblies(sets = catalog.GetMatchingSets(profile));

				// The key pairs the text that fqn yields with OmitParameters and OmitReturnType
				// and the symbol kind as an int. Sets are searched in order, and the first hit
				// wins.
				var key = new DocumentedSymbolCatalog.SymbolKey(fqn.q(MemberFlags.OmitParameters | MemberFlags.OmitReturnType), (int)tokenType);
				string url = null;
				foreach (var set in sets)
				{
					if (set.TryGetValue(key, out var relativeURL))
					{
						// Plain concatenation of catalog base, set base and relative part, e.g.
						// "X/" + "lib/" + "page" gives "X/lib/page".
						url = catalog.BaseURL + set.BaseURL + relativeURL;
						break;
					}
				}
				if (url == null)
					return new DocumentationSummary();

				return new DocumentationSummary { URL = url, ShortLabel = catalog.ShortLabel, LongLabel = catalog.LongLabel };
			}

			/// <summary>
			/// Exceptions are swallowed, so a failed update leaves the previous catalog in place;
			/// only a failed load clears it.
			/// </summary>
			private void UpdateThreadBody()
			{
				try
				{
					_LastCheckTime = DateTime.Now;
					// A missing file counts as infinitely old (MinValue), which forces a download.
					var lwt = File.Exists(_CompressedCatalogFileName) ? File.GetLastWriteTime(_CompressedCatalogFileName) : DateTime.MinValue;
					if ((DateTime.Now - lwt).TotalDays > 7)
					{
						Directory.CreateDirectory(Path.GetDirectoryName(_CompressedCatalogFileName));
						try
						{
							AppHost.SafeWebClient client = AppHost.CreateWebClient();
							// When a non-empty file exists, the request carries If-Modified-Since
							// its write time. A 304 reply arrives as a ProtocolError WebException
							// and only touches the file time, so the next 7-day window starts now.
							if (lwt != DateTime.MinValue && new FileInfo(_CompressedCatalogFileName).Length > 0)
								client.SetIfModifiedSince(lwt);
							var data = client.DownloadData(_URL);
							File.WriteAllBytes(_CompressedCatalogFileName, data);
						}
						catch (WebException ex)
						{
							if (ex.Status == WebExceptionStatus.ProtocolError)
							{
								var response = ex.Response as HttpWebResponse;
								if (response != null && response.StatusCode == HttpStatusCode.NotModified)
								{
									File.SetLastWriteTime(_CompressedCatalogFileName, DateTime.Now);
								}
							}
						}
						lwt = File.GetLastWriteTime(_CompressedCatalogFileName);
					}

					// Loads only when the file time has moved past the last loaded timestamp, so
					// an unchanged file is not parsed again every hour.
					if (lwt != default && lwt > _LoadedCatalogTimestamp)
					{
						try
						{
							// The catalog path stored here ends in ".gz"; the loader is given the
							// name without it and reads the compressed file beside it.
							_Catalog = SerializedType.LoadAndDeserializeFromGZipFile<DocumentedSymbolCatalog>(_CompressedCatalogFileName.Substring(0, _CompressedCatalogFileName.Length - GZipExtension.Length));
							_LoadedCatalogTimestamp = lwt;
						}
						catch
						{
							// A corrupt or unreadable file leaves no catalog, and lookups return
							// empty summaries until a newer file loads.
							_Catalog = null;
						}
					}
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// The three index properties must match the order of the images added in CreateImageList:
		/// error 0, warning 1, info 2.
		/// </summary>
		private class ErrorImageProvider : IImageListProvider
		{
			public int ErrorImageIndex => 0;
			public int WarningImageIndex => 1;
			public int NoteImageIndex => 2;

			public System.Windows.Forms.ImageList CreateImageList()
			{
				return new System.Windows.Forms.ImageList
				{
					ImageSize = new System.Drawing.Size(16, 16),
					Images = { CyraTec.Resources.doc_err, CyraTec.Resources.doc_warn, CyraTec.Resources.doc_info }
				};
			}
		}

		public CustomPresenterFactory CustomSuggestionPresenterFactory { get; }

		/// <summary>
		/// Shows the custom completion popup; it is enabled only when the effective suggestion list
		/// GUI is Advanced.
		/// </summary>
		private class SuggestionPresenterFactory : CustomPresenterFactory
		{
			CppLanguageServiceObject _Service;
			private readonly ResourceDictionary _CppProjectGUIStyles = AppHost.LoadStyleDictionary();

			public bool IsEnabled => _Service.EffectiveSuggestionListGUI == CppLanguageServiceSettings.SuggestionListGUIType.Advanced;

			public SuggestionPresenterFactory(CppLanguageServiceObject service)
			{
				_Service = service;
			}

			/// <summary>
			/// Nothing is shown without a popup host. The list uses the engine's delayed callback
			/// trigger and the configured tooltip delay, and the popup is requested at default
			/// coordinates.
			/// </summary>
			public void ShowCompletionPopupForSession(SuggestionSession session, IPopupSession wpfHost)
			{
				if (wpfHost != null)
				{
					((ISessionEvents)session).GetLogger().Log("Showing custom completion popup", Constants.Info);

					var list = new SmartSuggestionListPopup(session, _Service.InnerService.DelayedCallbackTrigger, _Service.Settings.CodeCompletion.SuggestionTooltipDelay);
					wpfHost.ShowCompletionPopup(new CompletionPopupRequest(list.Controller, default(SourceCoordinates)));
				}
			}
		}

		/// <summary>
		/// Tracks the one indexing operation currently shown; PublishNamedSymbolSet does nothing in
		/// this class.
		/// </summary>
		public class SymbolOperationHostAdapterImpl : IIndexingHost
		{
			public IConnectable ActiveIndexingOperation { get; private set; }
			public event EventHandler ActiveIndexingOperationChanged;

			public void PublishNamedSymbolSet(string name, ISearchResult[] symbols)
			{

			}

			/// <summary>
			/// Null or already disconnected operations are ignored. A new operation replaces the
			/// previous one as active and fires ActiveIndexingOperationChanged. Its Disconnected
			/// handler clears the active slot only while this operation is still the active one, so
			/// an older operation disconnecting leaves a newer one in place, though the event fires
			/// either way.
			/// </summary>
			public void InstallAuxiliaryIndexingOperation(IRemoteSource operation)
			{

				if (operation == null || !operation.IsConnected)
					return;

				ActiveIndexingOperation = operation;
				// Declared before it is assigned, so the lambda can refer to itself when it
				// unsubscribes.
				EventHandler handler = null;
				handler = (sender, e) =>
				{
					operation.Disconnected -= handler;

					if (ActiveIndexingOperation == operation)
						ActiveIndexingOperation = null;
					ActiveIndexingOperationChanged?.Invoke(this, EventArgs.Empty);
				};
				operation.Disconnected += handler;
				ActiveIndexingOperationChanged?.Invoke(this, EventArgs.Empty);
			}

		}

		public void BindSessionParametersToPersistentSettings(ISessionEvents session) => InnerService.BindSessionParametersToPersistentSettings(session);
		public void SetCurrentlyDebuggedProject(string projectName) => ProjectManager.SetDebugSessionProject(projectName);

		/// <summary>
		/// Each request wraps the project, its source files and its profile in a new
		/// CodeSenseProjectWrapper.
		/// </summary>
		ICompilerFlagsCodeSense ICodeSenseProjectHost.CreateCompilerFlags(IProjectRef project, SourceFileSet allSourceFiles, CodeSenseProfile profile)
		{
			return new CodeSenseProjectWrapper(this, project, allSourceFiles, profile);
		}

		/// <summary>
		/// Throws with a message asking the user to enable the Clang engine when the project has no
		/// backend; otherwise returns the engine's known analyzer settings for the project.
		/// </summary>
		public object GetDefaultCodeAnalyzerSettingsForProject(string projectPath)
		{
			var proj = ProjectManager.GetBackend(projectPath, true);
			if (proj == null)
				throw new Exception(projectPath + " is not using Clang-based IntelliSense. Please enable the Clang IntelliSense in order to use static code analysis.");
			return InnerService.GetKnownCodeAnalyzerSettings(proj.Project);
		}

		/// <summary>
		/// The synchronizer's settings file is ".clang-format" in the data directory.
		/// </summary>
		public readonly IClangFormatSettingsSynchronizer ClangFormatSettingsSynchronizer = new ClangFormatSettingsSynchronizer(AppHost.DataDirectory + "\\.clang-format");

		/// <summary>
		/// Unix-style paths are never the main file. Other paths are compared after GetFullPath
		/// normalisation, and any exception from path handling counts as no match.
		/// </summary>
		public bool IsMainClangFormatSettingsFile(string path)
		{
			if (PathUtilities2.IsUnixPath(path))
				return false;
			try
			{
				return PathUtil.PathsEqual(Path.GetFullPath(path),Path.GetFullPath(ClangFormatSettingsSynchronizer.SettingsFile));
			}
			catch
			{
				return false;
			}
		}

		public void DisplayFlags(string[] flags)
		{
			AppHost.ShowDialog(new CFLAGSInspectionWindow(flags));
		}

		/// <summary>
		/// Reads true for Implicit or Explicit activation on project load, and false when the
		/// services are unavailable. Setting true stores Implicit and false stores Delayed, so
		/// Explicit is never written here.
		/// </summary>
		public bool ShowCodeExplorerAutomatically
		{
			get
			{
				var mode = _Package.Host.GetServices(false)?.guiDispatcher.GetActivationMode(CodeExplorerActivationReason.ProjectLoaded);
				return mode == ToolWindowActivationMode.Implicit || mode == ToolWindowActivationMode.Explicit;
			}
			set => _Package.Host.GetServices(false)?.guiDispatcher?.SetActivationMode(CodeExplorerActivationReason.ProjectLoaded, value ? ToolWindowActivationMode.Implicit : ToolWindowActivationMode.Delayed);
		}

		public void DoNotShowCodeExplorerAtStartup()
		{
			ShowCodeExplorerAutomatically = false;
		}

		/// <summary>
		/// Builds a named scope from the current build errors and starts an AI edit with no symbol
		/// and no position.
		/// </summary>
		public void StartErrorFixingSession()
		{
			var reason = new ScopeBase.NamedScope { Source = _Package.EnsureAddInIsInitialized(false).aiHost.GetBuildErrors(), HasName = true };
			InnerHost.InitiateAIEdit(default(SymbolId), default(SourceCoordinates), reason);
		}

		/// <summary>
		/// The callback object the inner engine uses to reach the IDE. It forwards to the outer
		/// service, its project manager and ServiceWrapper, so most members need the wrapper to be
		/// attached.
		/// </summary>
		private class InnerHostImpl : VisualGDBServices, ICppProjectServiceHost, IProjectServiceHostFeatures
		{
			private readonly CppLanguageServiceObject _Service;
			/// <summary>
			/// Filled on the first GetTheme call; after that the cached value is returned as it is.
			/// </summary>
			private EditorTheme? _Theme;
			public object ControlStyleDictionary { get; } = AppHost.LoadStyleDictionary();
			public InnerHostImpl(CppLanguageServiceObject service, EngineFeatures features) : base(service._Package)
			{
				_Service = service;
				Features = features;
			}
			public string ClangFormatSettingsFile => _Service.ClangFormatSettingsSynchronizer.SettingsFile;

			public IDocumentHandle2[] ActiveSourceEditors => _Service.ServiceWrapper.LiveSources;

			public bool IsDebugging => _Service.IsDebugging;

			public ILanguageServiceImageList CodeCompletionImageList => _Service.ServiceWrapper.ImageList;

			public bool HasActiveSymbolBrowser => _Service.InnerService.GetCodeExplorerController()?.IsActiveOrPending() ?? false;

			public bool ShowCodeExplorerAutomatically { get => _Service.ShowCodeExplorerAutomatically; set => _Service.ShowCodeExplorerAutomatically = value; }

			public EngineFeatures Features { get; }

			public IProjectSettingsAccessor AccessCodeSenseSettings(string projectFileName)
			{
				return _Service.ProjectManager.GetProjectSettingsAccessor(projectFileName);
			}

			public bool CanModifyCodeSenseSettings(string projectPath)
			{
				return _Service.ProjectManager.CanEditProjectSettings(projectPath);
			}

			public ISymbolCacheFile CreateSymbolCacheFile(string path)
			{
				return new SymbolCacheFiles.SQLiteSymbolCacheFile(path);
			}

			public ProjectCodeSense FindProjectForSourceFile(string file)
			{
				return (_Service.ProjectManager.FindBackend(file, null,null) as CodeSenseProjectWrapper)?.backend;
			}

			public EditorTheme GetTheme()
			{
				if (!_Theme.HasValue)
				{
					// The editor text's colours (normal text = Data, Selection) come with the memory
					// view theme; the IDE's colours go in Colors.
					var theme = _Service.ServiceWrapper.FontsAndColors.GetMemoryViewTheme();
					theme.Colors = _Service.ServiceWrapper.FontsAndColors.GetFontColorTheme();
					_Theme = theme;
				}

				return _Theme.Value;
			}

			public void ReattachToProjectIfFound(string projectPath)
			{
				_Service.ProjectManager.RefreshProjectByPath(projectPath);
			}

			public void ReportCommentTasksForProject(string fullPath, CommentBasedTaskCollection[] tasks)
			{
				// Reporting is posted to the UI thread, so a caller on an engine thread does not
				// touch the wrapper directly.
				AppHost.BeginInvoke(() => _Service.ServiceWrapper.ReportCommentTasks(fullPath, tasks));
			}

			private bool _SmartTagWarningShown;
			/// <summary>
			/// Prompts at most once per InnerHostImpl, and only while the global ShowMEFWarning
			/// setting is on; ticking the checkbox turns that setting off and saves it. Yes (button
			/// index 0) deletes every *.cache file under this IDE instance's ComponentModelCache
			/// folder in roaming AppData, skipping files that cannot be deleted, then asks for a
			/// restart.
			/// </summary>
			public void ShowSmartTagWarningIfNotAlreadyShown()
			{
				if (!_SmartTagWarningShown)
				{
					_SmartTagWarningShown = true;
					if (AppHost.ActionRunner.Settings.Common.GUI.ShowMEFWarning)
					{
						var mb = new Dialogs.AdvancedMessageBox(AppHost.GUIService, "Cannot connect to the smart tag backend. Do you want to attempt fixing this by resetting the MEF cache?", "VisualGDB", Dialogs.CommonMessageBoxImageType.Warning, "Do not show this warning again", new[] {(Dialogs.AdvancedMessageBox.ButtonDescription)Dialogs.CommonDialogResult.Yes, (Dialogs.AdvancedMessageBox.ButtonDescription)Dialogs.CommonDialogResult.No });
						mb.SetDetailProvider("Read more about MEF cache issues", () => 
							{ 
								TelemetryReporter2.Report(TelemetryReporter2.TelemetryEvent.MefCacheIssues); 
								return null; 
							}, false);
						AppHost.ShowDialog(mb);
						if (mb.CheckBoxIsChecked)
						{
							AppHost.ActionRunner.Settings.Common.GUI.ShowMEFWarning = false;
							AppHost.ActionRunner.Settings.Save();
						}

						if (mb.PressedButtonIndex == 0)
						{
							var dte = _Service.DTE;

							// The instance folder name is the last segment of DTE.RegistryRoot,
							// e.g. a root ending in \Name gives
							// ...\VisualStudio\Name\ComponentModelCache.
							foreach (var f in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\VisualStudio\\" + Path.GetFileName(dte.RegistryRoot) + "\\ComponentModelCache", "*.cache", SearchOption.AllDirectories))
							{
								try
								{
									File.Delete(f);
								}
								catch
								{
									//Should be fine
								}
							}
							var mb2 = new Dialogs.AdvancedMessageBox(AppHost.GUIService, "MEF cache has been reset. Please restart Visual Studio. If it doesn't help, please try resetting it manually.", "VisualGDB", Dialogs.CommonMessageBoxImageType.Info, null,new []{(Dialogs.AdvancedMessageBox.ButtonDescription)Dialogs.CommonDialogResult.OK});
							mb2.SetDetailProvider("Read more about MEF cache issues",()=> { TelemetryReporter2.Report(TelemetryReporter2.TelemetryEvent.MefCacheIssues); return null; }, false);
							AppHost.ShowDialog(mb2);
						}
					}
				}
			}

			/// <summary>
			/// A null file name only reactivates the IDE's active document and returns null;
			/// otherwise the wrapper opens the file at span, in the designer if asked.
			/// </summary>
			public IOpenedSourceFileEditor GoTo(string fileName, SourceRange span, bool openInDesigner)
			{
				if (fileName == null)
				{
					_Service.DTE.ActiveDocument?.Activate();
					return null;
				}
				else
					return _Service.ServiceWrapper.OpenSourceFile(fileName, span, true, openInDesigner);

			}

			public void PreviewChangesInteractively(PreviewChangesRequest rq)
			{
				var svc = _Service.GetService<SVsPreviewChangesService, IVsPreviewChangesService>();
				svc.PreviewChanges(new RenamePreview(rq, _Service));
			}

			/// <summary>
			/// Shows the code explorer window and selects the last view mode of the requested kind:
			/// the global view, with an optional selection, or the outline view. Nothing happens if
			/// the window or controller is of another type, and errors while switching modes are
			/// ignored.
			/// </summary>
			public void OpenCodeExplorer(bool globalsMode, string selectionFQN)
			{
				if (AppHost.Instance?.ShowToolWindow(ToolWindowKind.CodeExplorer) is ICodeExplorerToolControl ctrl)
					if (ctrl.Controller is ICodeExplorerController controller)
					{
						try
						{
							if (globalsMode)
							{
								// Last throws when no mode matches, and the catch below absorbs
								// that.
								controller.SelectedViewMode = controller.ViewModes.Last(m => m.View is ICodeExplorerGlobalView);
								if (controller.ActiveView is ICodeExplorerGlobalView view)
								{
									(view as ICodeExplorerHost)?.OnStateChanged(CodeExplorerState.Unknown);
									if (selectionFQN != null)
                                        view.SelectionFQN = selectionFQN;
								}
							}
							else
							{
								controller.SelectedViewMode = controller.ViewModes.Last(m => m.View is ICodeExplorerOutlineView);
							}
						}
						catch
						{
						}
					}
			}

			public void ShowRefactorScriptWindow(GJobs.Functions.RefactorScriptContext context)
			{
				RefactorScriptWindow.Run(_Service.InnerService, context);
			}

			/// <summary>
			/// A project whose wrapper reports the file through ContainsFile2 wins at once.
			/// Otherwise the last backend whose ContainsFile accepts the file is used, then the
			/// first backend seen; the result is null when there are none.
			/// </summary>
			public ProjectCodeSense GetProjectContainingFile(string file)
			{
				CodeSenseProjectWrapper first = null;
				CodeSenseProjectWrapper candidate = null;
				foreach (var proj in _Service.ProjectManager.GetProjectWrappers())
				{
					if (proj.Backend is CodeSenseProjectWrapper cpp)
					{
						if (first == null)
							first = cpp;
						if (proj.ContainsFile2(file))
							return cpp.backend;
						// Each match overwrites candidate, so with several weak matches the last
						// one wins.
						if (cpp.ContainsFile(file))
							candidate = cpp;
					}
				}
				var rq = candidate ?? first;
				return rq?.backend;
			}

			public string CustomEngineHostExecutable => null;
			public string ProductAppDataDirectory => AppHost.DataDirectory;
			public void SynchronizeSettingsWithIDE() => _Service.SynchronizeSettingsWithVSSettings();

			public IEnumerable<ILimitBase> GetCodeSnippetList()
			{
				return _Service.GetVsExpansionList();
			}

			/// <summary>
			/// Places the picker at the given point, or at the mouse when the point asks for it.
			/// Closing it without a choice throws OperationCanceledException instead of returning
			/// null.
			/// </summary>
			public EntityReferences ShowEntitySelectionPopup(Dravidor.Editor.DataModel.EditorPoint point, EntityReferences[] entities)
			{
				var pt = new System.Windows.Point(point.X, point.Y);
				if (point.UseMousePosition())
					pt = System.Windows.Input.Mouse.GetPosition(null);
				var item = EntitySelectionPopupWindow.Show(pt, DataExtensions.ArraySelect(entities, r => new EntityWrapper(r, _Service.ServiceWrapper.ImageList))) as EntityWrapper;
				if (item != null)
					return item.Refs;
				throw new OperationCanceledException();
			}

			public void SetStatusBarText(string text)
			{
				var statusBar = _Service.GetService<SVsStatusbar, IVsStatusbar>();
				statusBar.SetText(text);
			}

			public void InvalidateLanguageServiceStateForProject(string fullPath)
			{
				_Service.InvalidateProjectConfiguration(fullPath);
			}

			/// <summary>
			/// Hides only a file whose name ends in gcc_compat.h (case-insensitive) and whose path
			/// equals the one LocateBSPFolder returns; a file with the same name anywhere else
			/// stays visible.
			/// </summary>
			public bool ShouldHideHeaderFromIncludeTree(string fullPath)
			{
				if (!fullPath.EndsWith("gcc_compat.h", StringComparison.InvariantCultureIgnoreCase))
					return false;
				if (PathUtil.PathsEqual(fullPath, AppHost.LocateBSPFolder("gcc_compat.h")))
					return true;
				return false;
			}

			public ITopSourceBar CreateTopSourceBar(ITopSourceBarModel model)
			{
				return TopSourceBarFactory.CreateTopSourceBar(model);
			}

			public IClangCodeSenseCompatibleProject[] GetAllActiveAdvancedProjects() => _Service.ProjectManager.GetClangProjects();

			public Dravidor.Editor.DataModel.StructuredEditButton CreateStructuredEditButton(DocumentPath documentPath)
			{
				var addin = _Service._Package.EnsureAddInIsInitialized(false);
				return (addin?.aiEngine).CreateStructuredEditButton(documentPath);
			}

			/// <summary>
			/// Throws when the AI engine is not initialized. If a session already exists, no new
			/// one starts: a session under review is accepted when the user agrees, then the
			/// progress window is shown and null is returned. Otherwise a session starts for the
			/// active document and a progress model for it is returned.
			/// </summary>
			public IPopupHost InitiateAIEdit(SymbolId symbolID, SourceCoordinates primaryCoordinates, ScopeBase attachment)
			{
				var addin = _Service._Package.EnsureAddInIsInitialized(false);
				var ai = addin?.aiEngine;
				if (ai == null)
					throw new Exception("AI Engine is not initialized");

				var currentSession = ai.GetCurrentSession();
				if (currentSession != null)
				{
					if (currentSession.GetState() == AISessionState.Reviewing && AppHost.GUIService.MessageBoxes.Ask("Cannot add new scopes while still reviewing AI edits. Accept all edits and switch to adding scopes?", Dialogs.CommonMessageBoxImageType.Warning))
					{
						currentSession.Accept();
					}

					ai.ShowProgressWindow();
					return null;
				}

				var model = ai.StartSession(new ActiveDocumentContext(addin.aiHost, primaryCoordinates, attachment));
				return new EditingSessionProgressModel(ai, model, null);
			}

			/// <summary>
			/// The folder beside a workspace's files that keeps its state (the one that the
			/// project manager names for the code database).
			/// </summary>
			public string GetWorkspaceStateDirectory(string baseDirectory) => Path.Combine(baseDirectory, ClangProjectManager.VisualGdbFolderName);

			/// <summary>
			/// The engine reattaches its projects before the manager reports every project file
			/// again.
			/// </summary>
			public void ReattachToAllProjects()
			{
				_Service.InnerService.ReattachAllProjects();
				_Service.ProjectManager.ReportAllProjectFiles();
			}

			/// <summary>
			/// Initializes the add-in if needed, makes the progress operation the active indexing
			/// operation, then activates the results window and presents the search in it.
			/// </summary>
			public void DisplayReferenceSearchOperation(ISearchProvider search, IRemoteSource progressOperation, ReferenceSearchWindow.ActivationReason reason)
			{
				var addin = _Service._Package.EnsureAddInIsInitialized(true);
				_Service.SymbolOperationHostAdapter.InstallAuxiliaryIndexingOperation(progressOperation);
				addin.findSymbolResultsWindow.ActivateWithReason(reason, (ToolWindowHost<SymbolResultsToolWindow.ModelImpl> w) => w.InnerControl?.PresentOperation(search, true));
			}

			private class EntityWrapper : ISimpleSelectableEntity
			{
				public EntityReferences Refs;

				/// <summary>
				/// Icon is null when the image list has no bitmap for the entity kind; Text is the
				/// entity's display string.
				/// </summary>
				public EntityWrapper(EntityReferences references, ILanguageServiceImageList imageList)
				{
					Refs = references;
					System.Drawing.Image bitmap = imageList.ToWinformsBitmap(references.Entity.Kind);
					Icon = bitmap == null ? null : WPFTools.ToWPFImage(bitmap);
				}

				public System.Windows.Media.Imaging.BitmapImage Icon { get; }

				public string Text => Refs.Entity.ToDisplayString();
			}
		}

		/// <summary>
		/// Opens the code databases of the solution's projects (the Code Explorer's global symbol
		/// list reads them).
		/// </summary>
		internal readonly CodeDBFactory CodeDBFactory = new CodeDBFactory();

		/// <summary>
		/// ClangFormatSettingsSynchronizer implements this; SettingsFile is the path that
		/// IsMainClangFormatSettingsFile compares against.
		/// </summary>
		public interface IClangFormatSettingsSynchronizer
		{
			string SettingsFile { get; }
			void SynchronizeSettings(EditorPreferences prefs, CppLanguageServiceSettings settings);
		}
	}
}
