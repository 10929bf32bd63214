using System;
using System.IO;
using System.Net;
using System.Windows;
using Dravidor.GUI.Portable.Services;
using Microsoft.Win32;

/// <summary>
/// Where the program keeps its files, and the services that every part of it shares.
/// </summary>
public static partial class AppHost
{
	/// <summary>
	/// The host that runs actions in this process: set by the program's start (the command-line
	/// runner, a GUI host, the IDE package) and replaced for the lifetime of nested hosts.
	/// </summary>
	public static ProjectWizardComponent ActionRunner { get; set; }

	/// <summary>
	/// The folder that the user chose last in a file or folder dialog of the program.
	/// </summary>
	public static string LastPath { get; set; }

	/// <summary>
	/// The serial port speeds that the device terminals' baud rate lists offer.
	/// </summary>
	public static int[] SuggestedBaudRates { get; } = { 9600, 19200, 38400, 57600, 74880, 115200 };

	/// <summary>
	/// The folder of the program's own assemblies, ending with a separator.
	/// </summary>
	public static string InstallDirectory
	{
		get
		{
			var dir = Path.GetDirectoryName(typeof(AppHost).Assembly.Location);
			return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
		}
	}

	/// <summary>
	/// The text of a rule file that comes with the program (the path is relative to
	/// InstallDirectory, with backslashes).
	/// </summary>
	public static string LoadRules(string relativePath)
	{
		return File.ReadAllText(Path.Combine(InstallDirectory, relativePath.Replace('\\', Path.DirectorySeparatorChar)));
	}

	/// <summary>
	/// The function's result, or the default value when it throws (the exception goes to the log).
	/// </summary>
	public static T SafeInvoke<T>(Func<T> function)
	{
		try
		{
			return function();
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "unhandled exception");
			return default(T);
		}
	}

	/// <summary>
	/// A folder of content that ships with the program (RTOS profiles, live watch plug-ins, FLASH
	/// patchers), beside its assemblies.
	/// </summary>
	public static string LocateBSPFolder(string subdir) => Path.Combine(InstallDirectory, subdir);

	/// <summary>
	/// A helper file that ships with the program beside its assemblies (sources of the agents it
	/// builds on a target, converters).
	/// </summary>
	public static string GetHelperFilePath(string fileName) => Path.Combine(InstallDirectory, fileName);

	/// <summary>
	/// A tool that ships with the program beside its assemblies (the make of Android builds);
	/// without it, the bare file name, which the command finds through PATH.
	/// </summary>
	public static string FindTool(string fileName)
	{
		string bundled = GetHelperFilePath(fileName);
		return File.Exists(bundled) ? bundled : fileName;
	}

	/// <summary>
	/// The machine's data folder for the program: downloaded SDKs, packs, toolchains and keys.
	/// </summary>
	public static string DataDirectory => Path.Combine(LocalAppDataDirectory, "VisualGDB");

	/// <summary>
	/// The user's local application data folder (what LOCALAPPDATA names).
	/// </summary>
	public static string LocalAppDataDirectory => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

	/// <summary>
	/// The folder for data that the program can make again: device caches, exported presets.
	/// </summary>
	public static string CacheRoot => Path.Combine(DataDirectory, "Cache");

	/// <summary>
	/// A web client that goes through the system's proxy with the user's credentials.
	/// </summary>
	public static SafeWebClient CreateWebClient()
	{
		var client = new SafeWebClient();
		client.Proxy = SystemProxy;
		return client;
	}

	/// <summary>
	/// Looks up files on the web before they are downloaded.
	/// </summary>
	public static readonly ProfileUpdater VisualGDBProfileUpdater = new ProfileUpdater();

	/// <summary>
	/// The system's proxy, with the user's credentials.
	/// </summary>
	public static IWebProxy SystemProxy
	{
		get
		{
			var proxy = WebRequest.GetSystemWebProxy();
			proxy.Credentials = CredentialCache.DefaultCredentials;
			return proxy;
		}
	}

	/// <summary>
	/// Finds programs in PATH (and the platform's other program folders) for the whole program.
	/// </summary>
	public static readonly ToolchainLocator ShellEnvironment = new ToolchainLocator();

	const string RegistryRoot = @"Software\Dravidor\VisualGDB";

	/// <summary>
	/// The program's key under HKEY_CURRENT_USER; a writable key is created if it is missing, a
	/// read-only one is null then.
	/// </summary>
	public static RegistryKey OpenRegistryKey(bool writable)
	{
		return writable ? Registry.CurrentUser.CreateSubKey(RegistryRoot) : Registry.CurrentUser.OpenSubKey(RegistryRoot, false);
	}

	public static RegistryKey OpenRegistryKey(string subkey, bool writable)
	{
		string path = RegistryRoot + "\\" + subkey;
		return writable ? Registry.CurrentUser.CreateSubKey(path) : Registry.CurrentUser.OpenSubKey(path, false);
	}

	/// <summary>
	/// HKEY_LOCAL_MACHINE as 64-bit programs see it, also from a 32-bit process.
	/// </summary>
	public static RegistryKey GetLocalMachine64Key()
	{
		return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
	}

	/// <summary>
	/// The GUI service of the running program; null while none has been created (as in the
	/// command-line program).
	/// </summary>
	public static PortableGUIService GUIService => PortableGUIService.LocateOnce(null, false);

	/// <summary>
	/// The message boxes that the program gives a plug-in that looks for an outside tool
	/// (ProjectReconfigurationTool.TryDetectLocation).
	/// </summary>
	public static BSPEngine.IBasicGUIService o1() => new MessageBoxService();

	/// <summary>
	/// Runs the action on the UI thread and waits for it; without a GUI service it runs at once.
	/// </summary>
	public static void Invoke(Action action)
	{
		var service = GUIService;
		if (service != null)
			service.Invoker.Invoke(action);
		else
			action();
	}

	public static T Invoke<T>(Func<T> func)
	{
		var service = GUIService;
		return service != null ? service.Invoker.Invoke(func) : func();
	}

	/// <summary>
	/// Queues the action on the UI thread without waiting; without a GUI service it runs at once.
	/// </summary>
	public static void BeginInvoke(Action action)
	{
		var service = GUIService;
		if (service != null)
			service.Invoker.BeginInvoke(action);
		else
			action();
	}

	public static void BeginInvoke(Action action, DispatchPriority priority)
	{
		var service = GUIService;
		if (service != null)
			service.Invoker.InvokeAsync(action, priority);
		else
			action();
	}

	/// <summary>
	/// Answers a question that the user can answer once for good: a setting of Yes or No is the
	/// answer; with Ask the user is asked, and the answer is kept in the setting and the settings
	/// saved, so that the question is not asked again.
	/// </summary>
	public static bool PromptAndSave(ref VisualGDB.VisualGDBSettings.YesNoAsk setting, string question)
	{
		if (setting != VisualGDB.VisualGDBSettings.YesNoAsk.Ask)
			return setting == VisualGDB.VisualGDBSettings.YesNoAsk.Yes;
		bool answer = Dialogs2.AskYesNo(question);
		setting = answer ? VisualGDB.VisualGDBSettings.YesNoAsk.Yes : VisualGDB.VisualGDBSettings.YesNoAsk.No;
		ActionRunner?.Settings.Save();
		return answer;
	}

	/// <summary>
	/// Shows the window modally on the UI thread, owned by the GUI service's windows when there is
	/// one.
	/// </summary>
	public static bool? ShowDialog(Window window)
	{
		return Invoke(() => GUIService?.ShowModalWindowSync(window) ?? window.ShowDialog());
	}

	/// <summary>
	/// Lets the user pick a file on the computer that the runner is connected to, starting in
	/// initialDir with initialValue in the path box; null when cancelled. A save dialog takes the
	/// path typed into the box.
	/// </summary>
	public static string ShowRemoteFileDialog(CommandRunner2 runner, string initialValue, string initialDir, string hostName, FileDialogType type)
	{
		string title = (type == FileDialogType.Save ? "Save a file" : "Select a file") + " on " + (hostName ?? runner.HostName);
		var dlg = new RemoteBrowseDialog(runner, title, initialDir, initialValue, null, false);
		return ShowDialog(dlg) == true ? dlg.SelectedPath : null;
	}

	/// <summary>
	/// Lets the user pick a file on the computer that the shell runs its commands on (a device),
	/// starting in initialDir with initialValue in the path box; null when cancelled. remote tells
	/// that the shell is not this computer's, so the title names hostName.
	/// </summary>
	public static string DisplayOpenFileDialog(NameResolver shell, string initialValue, string initialDir, string hostName, FileDialogType type, bool remote)
	{
		string title = (type == FileDialogType.Save ? "Save a file" : "Select a file") + (remote ? " on " + hostName : "");
		var dlg = new RemoteBrowseDialog(shell, hostName, title, initialDir, initialValue, null, false);
		return ShowDialog(dlg) == true ? dlg.SelectedPath : null;
	}

	/// <summary>
	/// Lets the user pick a folder (a file with selectFiles) on the computer that the shell runs its
	/// commands on, starting at initialPath; null when cancelled. The options go with the pick as
	/// given (RelativePath: keep the path relative to the project where it can be).
	/// </summary>
	public static string BrowseFileOrFolderOnRemoteHost(NameResolver shell, bool selectFiles, string initialPath, string hostName, RemoteCommandOptions options)
	{
		var dlg = new RemoteBrowseDialog(shell, hostName, null, initialPath, initialPath, null, !selectFiles);
		return ShowDialog(dlg) == true ? dlg.SelectedPath : null;
	}

	/// <summary>
	/// Creates an empty temporary file and returns its path; the caller deletes it.
	/// </summary>
	public static string GetTempFileName()
	{
		return Path.GetTempFileName();
	}

	/// <summary>
	/// Creates an empty temporary file that is deleted when the returned object is disposed.
	/// </summary>
	public static TemporaryFile CreateTemporaryFile()
	{
		return new TemporaryFile(GetTempFileName());
	}

	public sealed class TemporaryFile : IDisposable
	{
		public readonly string Path;

		public TemporaryFile(string path)
		{
			Path = path;
		}

		public void Dispose()
		{
			try
			{
				File.Delete(Path);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to delete " + Path);
			}
		}
	}
}
