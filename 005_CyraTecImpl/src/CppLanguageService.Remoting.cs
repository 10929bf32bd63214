/*
 * Adds the parts of the language service that handle error reporting, per-user registry flags,
 * engine-backed lookups and settings properties. Expression preprocessing and full-name lookup
 * find a file session from the IDE or a project backend before asking its engine, while analyzer
 * flag parsing and annotated keyword retrieval go through EngineHost. The formatting setting
 * setters save Settings as soon as they are assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio.CppEngine;
using CppLanguageService;
using FormattingEngineSettingsSnapshot = CppProjectEngine.Interfaces.FormattingEngineSettingsSnapshot;
using ZalmeZa.Editor.Coordinates;

partial class ClangIntelliSenseService
{
	/// <summary>
	/// Set by the constructor so static code such as ReportException can log without a service
	/// reference.
	/// </summary>
	internal static ObservableEngineStatus ActiveStatus;

	#region Source file management

	bool m_TopSourceBarRequested;
	Dictionary<string, bool> m_AnnotatedKeywordSet;
	System.Windows.Window m_TopSourceBarWindow;
	bool m_IpcChannelRegistered;
	/// <summary>
	/// Major version parsed from DTE.Version in the constructor; 0 if it did not parse.
	/// </summary>
	public readonly int DteMajorVersion;

	private bool m_IsDisposed;
	private System.Threading.Thread m_EngineInitializationThread;

	#endregion

	#region Event logging

	/// <summary>
	/// Cancellation exceptions are ignored entirely; otherwise the exception is optionally logged,
	/// then shown in a message box, using the inner message when a reflection invocation wrapped
	/// it.
	/// </summary>
	internal static void ReportException(Exception ex, bool log)
	{
		if (ex is OperationCanceledException)
			return;
		if (log)
			ActiveStatus?.LogLineFromArbitraryThread(ContextLogger.EntryType.Exception, ContextLogger.Component.Unknown, ex.Message, DateTime.Now, null, ex);

		var str = ex.Message;
		if (ex is System.Reflection.TargetInvocationException te && te.InnerException != null)
			str = te.InnerException.Message;
		MessageBox.Show(str, "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Hand);
	}

	#endregion

	public string LastKnownActiveDocument => (m_Ide.BeginSession() as CppFileSession)?.FilePath;

	public event EventHandler Heartbeat;

	public readonly Dictionary<string, bool> SourceExtensionFlags = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
	public readonly bool StartWorkerThread = true;

	List<VsExpansion> m_Snippets;
	private IVsExpansionManager m_ExpansionManager;

	/// <summary>
	/// Caches the engine's keyword list; a failed or null result is not cached, so the next call
	/// asks the engine again.
	/// </summary>
	public string GetAnnotatedKeywords()
	{
		if (m_AnnotatedKeywords != null)
			return m_AnnotatedKeywords;
		string r = null;
		try
		{
			r = EngineHost.Invoke<string>(engine => engine.GetAnnotatedKeywords(), ToggleState.Off);
		}
		catch
		{
		}
		m_AnnotatedKeywords = r;
		return r;
	}

	#region Global IntelliSense settings

	private RegistryKey GetSettingsKey()
	{
		return Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine");
	}

	/// <summary>
	/// Defaults to true when the key or value is missing or the value is not an int; only a stored
	/// 0 turns it off.
	/// </summary>
	internal bool WelcomeMessageEnabled
	{
		get
		{
			object o;
			using (var key = GetSettingsKey())
				o = key?.GetValue("ShowWelcomeMessage");
			if (o is int)
			{
				int num = (int)o;
				if (num == 0)
					return false;
			}
			return true;
		}
		set
		{
			using (var key = GetSettingsKey())
				key.SetValue("ShowWelcomeMessage", value ? 1 : 0);
		}
	}

	/// <summary>
	/// ShowVAXWarning defaults to on and is read as an int. When the welcome message is enabled the
	/// settings window runs first and may change Semantl, then the module warning dialog can change
	/// it again and, once shown, writes 0 so it is not shown again.
	/// </summary>
	public void CheckVaxWarning(ref bool Semantl, string FontName)
	{
		bool showWarn = true;
		using (var SIVar = GetSettingsKey())
		{
			if (SIVar != null)
			{
				object o = SIVar.GetValue("ShowVAXWarning");
				if (o is int q)
					showWarn = q != 0;
			}
			if (WelcomeMessageEnabled)
			{
				VisualGDB.WPF.IntelliSense.GlobalIntelliSenseSettingsWindow.Run(new IntelliSenseSettingsModel(this), ref Semantl);
			}

			//If a VA-X DLL is loaded, display a warning.
			if (showWarn && GetModuleHandle("va_x.dll") != IntPtr.Zero)
			{
				var f = new VAXWarning(FontName);
				f.Confirmed = Semantl;
				using (f)
				{
					f.ShowScaledDialog();
					Semantl = f.Confirmed;
					if (SIVar != null)
						SIVar.SetValue("ShowVAXWarning", 0);
				}
			}
		}
	}

	#endregion

	/// <summary>
	/// Takes the text before the first dot and parses it, so "15.9.3" gives 15; null, empty or
	/// non-numeric text gives 0.
	/// </summary>
	public static int ParseMajorVersion(string name)
	{
		int LL = 0;
		if (string.IsNullOrEmpty(name))
			return LL;
		int j = name.IndexOf('.');
		if (j >= 0)
			name = name.Substring(0, j);
		int.TryParse(name, out LL);
		return LL;
	}

	#region Code analysis

	/// <summary>
	/// Throws if the project has no Clang backend. Each "-Xanalyzer" and the argument after it are
	/// removed before the engine parses the rest, so ["-DA", "-Xanalyzer", "x", "-DB"] becomes
	/// ["-DA", "-DB"]; i is stepped back so the element that slides into place is checked too.
	/// </summary>
	public object GetDefaultCodeAnalyzerSettingsForProject(string projectName)
	{
		var p = ProjectManager.GetBackendByPath(projectName, true);
		if (p == null)
			throw new Exception(projectName + " is not using Clang-based IntelliSense. Please enable the Clang IntelliSense in order to use static code analysis.");
		var args = (p.Defines ?? new string[0]).ToList();
		for (int i = 0; i < args.Count; i++)
			if (args[i] == "-Xanalyzer")
			{
				args.RemoveRange(i, 2);
				i--;
			}

		return EngineHost.Invoke<CppEngineProxy.AnalyzerFlagSet>(engine => engine.ParseAnalyzerFlags(args.ToArray()), ToggleState.Off);
	}

	#endregion

	#region Global lookup

	public IGlobalSymbolLookup CreateGlobalSymbolLookup() => new GlobalSymbolLookup(this);

	#endregion

	public string PreprocessExpression(string Atoek, string sourceFile, int lineNumber)
	{
		return PreprocessExpressionCore(Atoek, sourceFile, lineNumber, null, true);
	}

	/// <summary>
	/// Finds a file session from Whipper, then the IDE's current session, then a session opened for
	/// sourceFile, then the owning backend's translation unit, and asks its engine to preprocess
	/// Atoek at the given line of the full path. Any null step, or an exception, which is logged,
	/// gives null.
	/// </summary>
	internal string PreprocessExpressionCore(string Atoek, string sourceFile, int lineNumber, CppFileSession Whipper, bool simplify)
	{
		try
		{
			if (sourceFile == null)
				return null;
			var sf = Whipper ?? (m_Ide.BeginSession() as CppFileSession ?? m_Ide.OpenSession(sourceFile) as CppFileSession ?? (ProjectManager.FindBackendForFile(sourceFile, null) as CodeSenseBackend)?.GetTranslationUnit(sourceFile, false) as CppFileSession);

			if (sf == null)
				return null;
			sourceFile = Path.GetFullPath(sourceFile);
			var expr = new CodeSenseBackend.SourceText(Atoek);
			using (var _ = sf.AcquireParseResult(false, false))
			{
				if (_ == null)
					return null;
				var rslt = sf.Engine.PreprocessRange(_.Session, null, expr, SourceRange.None, new CodeSenseBackend.FileLocation
				{
					FileName = sourceFile,
					Line = lineNumber,
				}, true);
				if (rslt == null)
					return null;
				return StringAnnotations.Compile(rslt, simplify);
			}
		}
		catch (Exception ex)
		{
			Logger.CreateContext(ContextLogger.Component.Preprocessor, null, false).TraceError(ex, "while trying to preprocess a debugger expression");
			return null;
		}
	}

	/// <summary>
	/// Atoek is used as the file path for the session lookup. tokenIndex is moved back over
	/// whitespace in txt, stopping at 0, before the engine searches for a full expression at that
	/// line and column; the first match's trimmed text is returned, or null.
	/// </summary>
	public string GetFullExpressionName(string Atoek, int lineNumber, int tokenIndex, string txt)
	{
		try
		{
			if (Atoek == null)
				return null;
			var sf = m_Ide.BeginSession() as CppFileSession ?? m_Ide.OpenSession(Atoek) as CppFileSession ?? (ProjectManager.FindBackendForFile(Atoek, null) as CodeSenseBackend)?.GetTranslationUnit(Atoek, false) as CppFileSession;

			if (sf == null)
				return null;
			if (txt != null)
				for (; tokenIndex < txt.Length && tokenIndex > 0 && CharClassifier.IsWhitespace(txt[tokenIndex]); tokenIndex--)
				{
				}

			var rslt = sf.FindEntityReferences(new SourceCoordinates(lineNumber, tokenIndex), CharClassifier.KeywordKind.FullExpression, null, true, ReferenceFilter.None, SearchFlags.None, true, CppFileSession.ParseMode.Refresh);
			if (rslt != null && rslt.Length > 0)
				return rslt[0].LocalifiedToken.GetTrimmedText();
			return null;
		}
		catch (Exception ex)
		{
			Logger.CreateContext(ContextLogger.Component.Preprocessor, null, false).TraceError(ex, "while trying to extract full expression name");
			return null;
		}
	}

	/// <summary>
	/// Returns the referenced project paths of the solution project whose FullName equals
	/// solutionPath; no match or a failed lookup gives null.
	/// </summary>
	internal string[] GetReferencedProjectPaths(string solutionPath)
	{
		foreach (EnvDTE.Project project in Dte.Solution.Projects)
			if (project.FullName == solutionPath)
			{
				try
				{
					return Host.VCProjectWrapperFactory.FindVcProject(Dte.Solution, project).ReferencedProjectFullPaths;
				}
				catch
				{
					return null;
				}
			}

		return null;
	}

	public bool SynchronizeClangFormatSettings
	{
		get => Settings.FormattingEngine.SynchronizeVSSettings;
		set
		{
			Settings.FormattingEngine.SynchronizeVSSettings = value;
			Settings.Save();
		}
	}

	/// <summary>
	/// The getter copies three formatting options into a new snapshot; the setter writes the same
	/// three back and saves.
	/// </summary>
	public FormattingEngineSettingsSnapshot FormattingEngineSettings
	{
		get => new FormattingEngineSettingsSnapshot
		{
			CheckForClangFormatFiles = Settings.FormattingEngine.CheckForClangFormatFiles,
			DefaultFormattingEngine = Settings.FormattingEngine.DefaultFormattingEngine,
			SynchronizeVSSettings = Settings.FormattingEngine.SynchronizeVSSettings
		};
		set
		{
			Settings.FormattingEngine.CheckForClangFormatFiles = value.CheckForClangFormatFiles;
			Settings.FormattingEngine.DefaultFormattingEngine = value.DefaultFormattingEngine;
			Settings.FormattingEngine.SynchronizeVSSettings = value.SynchronizeVSSettings;
			Settings.Save();
		}
	}
}
