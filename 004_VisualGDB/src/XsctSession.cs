using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor.GUI.Portable.Legacy;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using MeldeTia.Tools;

/// <summary>
/// A running XSCT (the Xilinx software command-line tool, a Tcl shell) that manages the Vitis
/// workspace of a project: its platforms, domains, applications and system projects. Commands go
/// to its input one by one; each is wrapped so that XSCT prints, after the command's own output,
/// a line that tells the command apart and whether it failed. XSCT runs them in the order they
/// were sent, so the output belongs to the oldest command still waiting for its end line.
/// </summary>
public class XsctSession : IDisposable, IReadableSettings
{
	public enum PlatformGenerationMode
	{
		Full,
		/// <summary>
		/// Only what the workspace needs to know the platform (the exported .xpfm and its
		/// metadata), without building the BSPs.
		/// </summary>
		Quick,
		/// <summary>
		/// The platform is cleaned and generated again.
		/// </summary>
		Rebuild,
	}

	public enum ChangeKind
	{
		Add,
		Remove,
		Replace,
	}

	const string WorkspaceVariable = "XSCT_WORKSPACE";
	const string RepositoryVariable = "XSCT_REPOSITORIES";
	const string EndMarker = "##XSCT-COMMAND-END##";

	/// <summary>
	/// The variable that makes the session open the given directory as its workspace.
	/// </summary>
	public static string MakeLaunchScriptVariable(string workspaceDirectory) => WorkspaceVariable + "=" + workspaceDirectory;

	/// <summary>
	/// The variable that makes the session search the given directories for software repositories.
	/// </summary>
	public static string MakeRepositoryPathVariable(string[] directories) => RepositoryVariable + "=" + string.Join(";", directories);

	class PendingCommand
	{
		public int ID;
		public string Text;
		public bool IsInternal;
		public bool LogFailure;
		public readonly List<string> Output = new List<string>();
		public readonly ManualResetEvent Done = new ManualResetEvent(false);
		public bool Failed;
		public string Error;
	}

	public readonly VitisToolchain Toolchain;
	public readonly string StagingDirectory;

	readonly RunOptions _Process;
	readonly object _Lock = new object();
	readonly Queue<PendingCommand> _Pending = new Queue<PendingCommand>();
	int _NextID;
	bool _Exited, _Disposed;

	public event XsctLineReceivedHandler XSCTLineReceived;
	/// <summary>
	/// The text of the command that XSCT is running now; null when it runs none.
	/// </summary>
	public event Action<string> RunningCommandChanged;
	public event EventHandler Disposed;

	public XsctSession(ToolInvocation invocation, VitisToolchain toolchain, string stagingDirectory)
	{
		Toolchain = toolchain;
		StagingDirectory = stagingDirectory;
		_Process = invocation.CreateProcess();
		_Process.LineReceived += OnLineReceived;
		_Process.Exited += OnExited;
		_Process.Start();

		// The workspace and repositories given in the environment are set before any other
		// command; nobody waits for these, a failure is logged.
		var env = invocation.Environment.Select(ZalmeZa.Commands.ModifiedEnvirionment.Record.FromString).ToArray();
		string workspace = env.FirstOrDefault(r => r.VariableName == WorkspaceVariable)?.Value;
		if (!string.IsNullOrEmpty(workspace))
			Send("setws " + Quote(workspace), true, true);
		string repositories = env.FirstOrDefault(r => r.VariableName == RepositoryVariable)?.Value;
		if (!string.IsNullOrEmpty(repositories))
			Send("repo -set [list " + string.Join(" ", repositories.Split(';').Select(Quote)) + "]", true, true);
	}

	/// <summary>
	/// A Tcl word that stands for the text as it is (paths with forward slashes).
	/// </summary>
	public static string Quote(string text)
	{
		text = text.Replace('\\', '/');
		if (text.IndexOfAny(new[] { '{', '}' }) < 0)
			return "{" + text + "}";
		return "\"" + string.Concat(text.Select(c => "$[]\"{}".IndexOf(c) >= 0 ? "\\" + c : c.ToString())) + "\"";
	}

	PendingCommand Send(string command, bool isInternal, bool logFailure = false)
	{
		PendingCommand cmd;
		bool first;
		lock (_Lock)
		{
			if (_Exited || _Disposed)
				throw new Exception("XSCT is not running");
			cmd = new PendingCommand { ID = ++_NextID, Text = command, IsInternal = isInternal, LogFailure = logFailure };
			_Pending.Enqueue(cmd);
			first = _Pending.Count == 1;
			XSCTLineReceived?.Invoke(XsctLineType.Command, XsctDirection.Sent, command, isInternal, DateTime.Now);
			// The result is printed only when there is one, then the end line with the command's
			// number and catch's code (0: done, 1: the command failed).
			_Process.SendLine($"set ::xsct_rc [catch {{{command}}} ::xsct_result]; if {{$::xsct_result ne \"\"}} {{puts $::xsct_result}}; puts \"{EndMarker} {cmd.ID} $::xsct_rc\"; flush stdout");
		}
		if (first)
			RunningCommandChanged?.Invoke(command);
		return cmd;
	}

	void OnLineReceived(SwitchState state, string line)
	{
		int idx = line.IndexOf(EndMarker, StringComparison.Ordinal);
		if (idx >= 0 && state == SwitchState.On)
		{
			string[] parts = line.Substring(idx + EndMarker.Length).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 2 && int.TryParse(parts[0], out int id))
			{
				Complete(id, parts[1] != "0");
				return;
			}
		}

		PendingCommand current;
		lock (_Lock)
		{
			current = _Pending.Count > 0 ? _Pending.Peek() : null;
			current?.Output.Add(line);
		}
		XSCTLineReceived?.Invoke(state == SwitchState.On ? XsctLineType.Output : XsctLineType.Error, XsctDirection.Received, line, current?.IsInternal ?? false, DateTime.Now);
	}

	void Complete(int id, bool failed)
	{
		PendingCommand done = null, next = null;
		lock (_Lock)
		{
			// Commands end in the order they were sent; one whose end line never came (XSCT lost
			// it) is ended with this one.
			while (_Pending.Count > 0 && _Pending.Peek().ID <= id)
			{
				done = _Pending.Dequeue();
				done.Failed = done.ID != id || failed;
				done.Done.Set();
			}
			next = _Pending.Count > 0 ? _Pending.Peek() : null;
		}
		if (done != null)
		{
			if (done.Failed && done.LogFailure)
				Diagnostics2.Log.Warning("XSCT command failed: " + done.Text + ": " + string.Join(" ", done.Output));
			RunningCommandChanged?.Invoke(next?.Text);
		}
	}

	void OnExited(int? exitCode)
	{
		PendingCommand[] pending;
		lock (_Lock)
		{
			_Exited = true;
			pending = _Pending.ToArray();
			_Pending.Clear();
		}
		foreach (var cmd in pending)
		{
			cmd.Failed = true;
			cmd.Error = "XSCT exited with code " + (exitCode?.ToString() ?? "unknown");
			cmd.Done.Set();
		}
		if (pending.Length > 0)
			RunningCommandChanged?.Invoke(null);
	}

	/// <summary>
	/// Runs an XSCT command and returns its output lines. A failed command throws a VitisException
	/// with what XSCT printed for it; a set cancelEvent stops the wait (XSCT still finishes the
	/// command) and throws OperationCanceledException.
	/// </summary>
	public string[] RunCommand(string command, EventWaitHandle cancelEvent = null)
	{
		var cmd = Send(command, true);
		if (cancelEvent == null)
			cmd.Done.WaitOne();
		else if (WaitHandle.WaitAny(new WaitHandle[] { cmd.Done, cancelEvent }) != 0)
			throw new OperationCanceledException();

		string[] output;
		lock (_Lock)
			output = cmd.Output.ToArray();
		if (cmd.Failed)
			throw new VitisException(cmd.Error ?? $"XSCT command failed: {command}" + (output.Length > 0 ? "\n" + string.Join("\n", output) : ""), output);
		return output;
	}

	/// <summary>
	/// A command typed into the session window: it runs in the background, its output goes to the
	/// window like any other line.
	/// </summary>
	public void RunUserCommand(string line)
	{
		Send(line, false);
	}

	/// <summary>
	/// Stops waiting for the commands that XSCT has not finished: their callers get
	/// OperationCanceledException; what XSCT still prints for them is shown but kept by nobody.
	/// </summary>
	public void CancelAndAbandonActiveCommand()
	{
		PendingCommand[] pending;
		lock (_Lock)
		{
			pending = _Pending.ToArray();
			_Pending.Clear();
		}
		foreach (var cmd in pending)
		{
			cmd.Failed = true;
			cmd.Error = "The command was cancelled";
			cmd.Done.Set();
		}
		if (pending.Length > 0)
			RunningCommandChanged?.Invoke(null);
	}

	/// <summary>
	/// Runs an action that uses the session in a progress window, with XSCT's lines in its log.
	/// </summary>
	public _ResultType ExecuteWithProgress<_ResultType>(Func<IItemizedProgressReporter, _ResultType> action, string title, int delay, params string[] taskNames)
	{
		// The window is the action runner's; it has no delay before it shows.
		return AppHost.ActionRunner.RunItemized<_ResultType>(reporter =>
		{
			using (new ProgressScope(this, reporter))
				return action(reporter);
		}, title, default(ErrorHandler), taskNames);
	}

	/// <summary>
	/// While it lives, every line of the session goes to the log of a progress window.
	/// </summary>
	public class ProgressScope : IDisposable
	{
		readonly XsctSession _Session;
		readonly IItemizedProgressReporter _Reporter;

		public ProgressScope(XsctSession session, IItemizedProgressReporter reporter)
		{
			_Session = session;
			_Reporter = reporter;
			_Session.XSCTLineReceived += OnLine;
		}

		void OnLine(XsctLineType lineType, XsctDirection direction, string line, bool isInternalCommand, DateTime timestamp)
		{
			_Reporter.AppendLogLine(direction == XsctDirection.Sent ? "xsct% " + line : line);
		}

		public void Dispose()
		{
			_Session.XSCTLineReceived -= OnLine;
		}
	}

	/// <summary>
	/// The names in the first column of an XSCT listing ("app list", "sysproj list", ...): the
	/// rows below the line of '=' under the header. A listing without rows prints a message
	/// instead of the table, which gives none.
	/// </summary>
	internal static string[] ParseListing(string[] output)
	{
		var result = new List<string>();
		bool inTable = false;
		foreach (var line in output)
		{
			string trimmed = line.Trim();
			if (trimmed.Length == 0)
				continue;
			if (trimmed.Trim('=', ' ').Length == 0)
			{
				inTable = true;
				continue;
			}
			if (inTable)
				result.Add(trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0]);
		}
		return result.ToArray();
	}

	/// <summary>
	/// The property/value rows of an XSCT report ("app report", "sysproj report"), keyed by the
	/// property name in lower case.
	/// </summary>
	static Dictionary<string, string> ParseReport(string[] output)
	{
		var result = new Dictionary<string, string>();
		foreach (var line in output)
		{
			string trimmed = line.Trim();
			if (trimmed.Length == 0 || trimmed.Trim('=', ' ').Length == 0)
				continue;
			int idx = trimmed.IndexOfAny(new[] { ' ', '\t' });
			if (idx < 0)
				continue;
			result[trimmed.Substring(0, idx).ToLowerInvariant()] = trimmed.Substring(idx).Trim();
		}
		return result;
	}

	static string NameOption(string name) => name == null ? "-all" : "-name " + Quote(name);

	public void ImportProjects(string directory) => RunCommand("importprojects " + Quote(directory));

	public void SetActivePlatform(string name) => RunCommand("platform active " + Quote(name));

	/// <summary>
	/// Adds the platform described by a platform.spr file to the workspace.
	/// </summary>
	public void CreateNamedPlatform(string platformFile) => RunCommand("platform read " + Quote(platformFile));

	public void GeneratePlatform(EventWaitHandle cancelEvent, PlatformGenerationMode mode)
	{
		if (mode == PlatformGenerationMode.Rebuild)
			RunCommand("platform clean", cancelEvent);
		RunCommand(mode == PlatformGenerationMode.Quick ? "platform generate -quick" : "platform generate", cancelEvent);
	}

	public void CleanPlatform() => RunCommand("platform clean");

	public void DeletePlatform(string name) => RunCommand("platform remove " + Quote(name));

	/// <summary>
	/// Makes the platforms exported under the directory known to the workspace.
	/// </summary>
	public void RegisterSDKRepository(string directory, EventWaitHandle cancelEvent) => RunCommand("repo -add-platforms " + Quote(directory), cancelEvent);

	public string[] GetPlatformList() => ParseListing(RunCommand("platform list"));

	public string[] GetDomainList() => ParseListing(RunCommand("domain list"));

	/// <summary>
	/// A domain of the active platform; it becomes the active domain.
	/// </summary>
	public DomainProperties GetDomainProperties(string name)
	{
		RunCommand("domain active " + Quote(name));
		return new DomainProperties(name, ParseReport(RunCommand("domain report")));
	}

	/// <summary>
	/// Adds a domain to the active platform; supportApp names the application template whose
	/// libraries the domain's BSP gets.
	/// </summary>
	public void CreateDomain(string name, string os, string architecture, string runtime, string processor, string supportApp)
	{
		string command = "domain create -name " + Quote(name) + " -os " + Quote(os) + " -proc " + Quote(processor);
		if (!string.IsNullOrEmpty(architecture))
			command += " -arch " + Quote(architecture);
		if (!string.IsNullOrEmpty(runtime))
			command += " -runtime " + Quote(runtime);
		if (!string.IsNullOrEmpty(supportApp))
			command += " -support-app " + Quote(supportApp);
		RunCommand(command);
	}

	/// <summary>
	/// Creates an application from a template on a domain of the platform, or a static library on
	/// the domain (a library names no platform).
	/// </summary>
	public void CreateApp(string name, string platform, string domain, string os, string template, string language, bool isLibrary)
	{
		string command = (isLibrary ? "library create -name " + Quote(name) + " -type static" : "app create -name " + Quote(name)) + " -domain " + Quote(domain);
		if (!string.IsNullOrEmpty(platform))
			command += " -platform " + Quote(platform);
		if (!string.IsNullOrEmpty(os))
			command += " -os " + Quote(os);
		if (!isLibrary && !string.IsNullOrEmpty(template))
			command += " -template " + Quote(template);
		if (!string.IsNullOrEmpty(language))
			command += " -lang " + Quote(language);
		RunCommand(command);
	}

	public void DeleteDomain(string name) => RunCommand("domain remove " + Quote(name));

	/// <summary>
	/// Creates a platform from a hardware (XSA) file in the output directory, with a first domain
	/// of the given operating system on the processor.
	/// </summary>
	public void CreatePlatform(string name, string hardwareFile, string processor, string os, string outputDirectory)
	{
		RunCommand("platform create -name " + Quote(name) + " -hw " + Quote(hardwareFile) + " -proc " + Quote(processor) + " -os " + Quote(os) + " -out " + Quote(outputDirectory));
	}

	/// <summary>
	/// The processors of a hardware (XSA) file, as a domain names them (-proc).
	/// </summary>
	public string[] GetProcessors(string hardwareFile)
	{
		RunCommand("hsi::open_hw_design " + Quote(hardwareFile));
		try
		{
			return RunCommand("join [hsi::get_cells -hier -filter {IP_TYPE==PROCESSOR}] \\n").Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
		}
		finally
		{
			RunCommand("hsi::close_hw_design [hsi::current_hw_design]");
		}
	}

	/// <summary>
	/// The operating systems that a domain can run (-os), from the software repositories.
	/// </summary>
	public string[] GetOSList() => ParseNames(RunCommand("repo -os"));

	/// <summary>
	/// The application templates that an app can be created from (-template), from the software
	/// repositories.
	/// </summary>
	public string[] GetAppTemplateList() => ParseNames(RunCommand("repo -apps"));

	/// <summary>
	/// The names that a repository listing prints: the first column of its table, or, without a
	/// table, one name per line (template names have spaces in them).
	/// </summary>
	static string[] ParseNames(string[] output)
	{
		if (output.Any(l => l.Trim().Length > 0 && l.Trim().Trim('=', ' ').Length == 0))
			return ParseListing(output);
		return output.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
	}

	/// <summary>
	/// Writes the boot image description (BIF) of a system for the platform file's boot components
	/// and the given domains' applications (the system-wizard tool's generate_bif).
	/// </summary>
	public void GenerateBIF(string bifFile, string platformFile, string[] domains)
	{
		RunCommand("::scw::generate_bif -xpfm " + Quote(platformFile) + " -domains {" + string.Join(" ", domains) + "} -bif " + Quote(bifFile));
	}

	public void SetActiveDomain(string name) => RunCommand("domain active " + Quote(name));

	/// <summary>
	/// The session's work that runs in the background while a progress window waits for it.
	/// </summary>
	public RequestSet Requests => new RequestSet(this);

	public class RequestSet
	{
		readonly XsctSession _Session;

		internal RequestSet(XsctSession session)
		{
			_Session = session;
		}

		/// <summary>
		/// Starts regenerating the BSP of a domain: its platform and the domain are made active
		/// (loading the BSP), then "bsp regenerate" runs.
		/// </summary>
		public BSPRegenerationRequest RegenerateBSPForRootDomain_Async(DomainDescriptor domain) => new BSPRegenerationRequest(_Session, domain);
	}

	public class BSPRegenerationRequest : IDisposable
	{
		readonly ManualResetEvent _Loaded = new ManualResetEvent(false);
		readonly System.Threading.Tasks.Task _Task;

		internal BSPRegenerationRequest(XsctSession session, DomainDescriptor domain)
		{
			_Task = System.Threading.Tasks.Task.Run(() =>
			{
				try
				{
					session.SetActivePlatform(domain.PlatformName);
					session.SetActiveDomain(domain.DomainName);
				}
				finally
				{
					_Loaded.Set();
				}
				session.RunCommand("bsp regenerate");
			});
		}

		/// <summary>
		/// Waits for the regeneration, completing the window's loading task first when it has one
		/// (separateLoadingStep), then the regeneration task; a failed command is thrown here.
		/// </summary>
		public void WaitAndGetResult(IItemizedProgressReporter reporter, bool separateLoadingStep)
		{
			_Loaded.WaitOne();
			if (separateLoadingStep && !_Task.IsFaulted)
				reporter.ReportTaskCompletion(true);
			try
			{
				_Task.Wait();
			}
			catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
			{
				throw ex.InnerException;
			}
			reporter.ReportTaskCompletion(true);
		}

		public void Dispose()
		{
			((IAsyncResult)_Task).AsyncWaitHandle.WaitOne();
			_Loaded.Dispose();
		}
	}

	/// <summary>
	/// What the BSP configuration window offers for a platform: each domain that has a BSP, after
	/// the platform's heading when the list holds several platforms (underHeading).
	/// </summary>
	public ISelectableXilinxBSPScope[] GetPlatformBspScopes(ParsedVitisWorkspace.ParsedPlatform platform, bool underHeading)
	{
		var result = new List<ISelectableXilinxBSPScope>();
		if (underHeading)
			result.Add(new XilinxPlatformScopeItem(platform.Name));
		foreach (var domain in platform.DomainGroups.EnsureNotNull().SelectMany(g => g.Domains))
		{
			var desc = domain.MakeDescriptor();
			if (desc.HasBSP)
				result.Add(new XilinxBSPConfigurationContext(this, desc, underHeading));
		}
		return result.ToArray();
	}

	public ISelectableXilinxBSPScope[] GetWorkspaceBspScopes(ParsedVitisWorkspace workspace) => workspace.Platforms.SelectMany(p => GetPlatformBspScopes(p, true)).ToArray();

	public string[] GetAppList(EventWaitHandle cancelEvent) => ParseListing(RunCommand("app list", cancelEvent));

	public string[] GetLibraryList() => ParseListing(RunCommand("library list"));

	public AppProjectProperties GetAppProperties(string name) => new AppProjectProperties(name, ParseReport(RunCommand("app report " + Quote(name))));

	public void DeleteApp(string name) => RunCommand("app remove " + Quote(name));

	public void DeleteLibrary(string name) => RunCommand("library remove " + Quote(name));

	/// <summary>
	/// Builds one application, or all of them when name is null.
	/// </summary>
	public void BuildApp(string name, EventWaitHandle cancelEvent) => RunCommand("app build " + NameOption(name), cancelEvent);

	public void CleanApp(string name, EventWaitHandle cancelEvent) => RunCommand("app clean " + NameOption(name), cancelEvent);

	public void SetAppBuildConfiguration(string app, string configuration) => RunCommand("app config -name " + Quote(app) + " build-config " + Quote(configuration));

	/// <summary>
	/// Adds a value to a list property of an application (e.g. "include-path"), removes it from
	/// it, or makes it the only value.
	/// </summary>
	public void UpdateApplicationProperties(string app, string property, ChangeKind kind, string value)
	{
		string option = kind == ChangeKind.Add ? "-add" : kind == ChangeKind.Remove ? "-remove" : "-set";
		RunCommand("app config -name " + Quote(app) + " " + option + " " + property + " " + Quote(value));
	}

	/// <summary>
	/// The configuration values of the workspace's applications, as the app property rules read
	/// them (GetValue(app, property); a list comes as one text, its items joined by ';').
	/// </summary>
	public IReadableSettings Settings => this;

	string IReadableSettings.GetValue(string app, string property) => string.Join(";", RunCommand("app config -name " + Quote(app) + " " + property).Select(l => l.Trim()).Where(l => l != ""));

	public string[] GetSystemList() => ParseListing(RunCommand("sysproj list"));

	public SystemProjectProperties GetSystemProperties(string name) => new SystemProjectProperties(name, ParseReport(RunCommand("sysproj report " + Quote(name))));

	public void DeleteSystem(string name) => RunCommand("sysproj remove " + Quote(name));

	/// <summary>
	/// Builds one system project, or all of them when name is null.
	/// </summary>
	public void BuildSystem(string name, EventWaitHandle cancelEvent) => RunCommand("sysproj build " + NameOption(name), cancelEvent);

	public void CleanSystem(string name, EventWaitHandle cancelEvent) => RunCommand("sysproj clean " + NameOption(name), cancelEvent);

	public void Dispose()
	{
		lock (_Lock)
		{
			if (_Disposed)
				return;
			_Disposed = true;
		}
		CancelAndAbandonActiveCommand();
		try
		{
			_Process.SendLine("exit");
		}
		catch
		{
		}
		_Process.Dispose();
		Disposed?.Invoke(this, EventArgs.Empty);
	}
}
