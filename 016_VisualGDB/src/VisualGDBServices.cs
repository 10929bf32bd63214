using System.IO;
using MeldeTia.Tools;
using VisualGDB.VSPackage;

/// <summary>
/// Exposes the package, DTE solution and shared locators to the project services.
/// </summary>
internal class VisualGDBServices : IProjectServiceHostFeatures
{
	private readonly SolutionPathProvider _Solution;
	private readonly VisualGDBPackageCommon _Package;
	/// <summary>
	/// A dedicated lock object is used, so outside code locking SyncRoot cannot contend with
	/// unrelated locks.
	/// </summary>
	private readonly object _SyncRoot = new SyncLock();
	/// <summary>
	/// One set of consoles for the IDE instance: each debug session opens its consoles here.
	/// </summary>
	private readonly VisualGDB.Add_In.ConsoleManager _Consoles = new VisualGDB.Add_In.ConsoleManager();

	public VisualGDBServices(VisualGDBPackageCommon package)
	{
		_Solution = new SolutionPathProvider(package.DTE);
		_Package = package;
	}

	public void NotifyChanged(ServerEventArgs args)
	{
		_Solution.OnSolutionChanged(args);
	}

	public IChangeSource Solution
	{
		get { return _Solution; }
	}

	/// <summary>
	/// The open solution when it keeps the comments of a recorded trace, else null.
	/// </summary>
	public IActiveSolution CurrentActiveSolution => _Solution as IActiveSolution;

	public string ProductName
	{
		get { return "VisualGDB"; }
	}

	public string ProductVersion
	{
		get { return VisualGDBVersion.Constants.AssemblyVersion; }
	}

	public UiDispatcher Dispatcher
	{
		get { return AppHost.GUIService.Invoker; }
	}

	public DocumentSourceBase Documents
	{
		get { return _Package.DocumentManager; }
	}

	public object SyncRoot
	{
		get { return _SyncRoot; }
	}

	public IDiagnostics Diagnostics
	{
		get { return AppHost.GetDiagnostics(); }
	}

	public IServiceRegistry Services
	{
		get { return AppHost.GetServiceRegistry(); }
	}

	/// <summary>
	/// The user's settings are the chunks of the same preference registry (Services), which the
	/// tool windows also read through IChunkFactory.
	/// </summary>
	public IChunkFactory LoadedUserSettings
	{
		get { return Services as IChunkFactory; }
	}

	public DebugSessionModel Debugger
	{
		get { return _Package.PortableDebugger; }
	}

	/// <summary>
	/// The IDE's main window (the shell's WPF main window), read on the main thread.
	/// </summary>
	public object MainForm
	{
		get { return AppHost.Invoke(() => System.Windows.Application.Current?.MainWindow); }
	}

	/// <summary>
	/// The product's folder for this IDE: the product's data folder, one subfolder per IDE
	/// instance (the name of its registry root, e.g. 17.0_1a2b3c4d).
	/// </summary>
	public SolutionExtensionInfo SolutionExtensions
	{
		get { return new SolutionExtensionInfo(Path.Combine(AppHost.DataDirectory, Path.GetFileName(AppHost.Invoke(() => _Package.DTE.RegistryRoot)))); }
	}

	public VisualGDB.Add_In.ConsoleManager GetConnectionManager()
	{
		return _Consoles;
	}

	private class SolutionPathProvider : IChangeSource
	{
		private readonly EnvDTE.DTE _DTE;

		public SolutionPathProvider(EnvDTE.DTE dte)
		{
			_DTE = dte;
		}

		public PathLocation Source
		{
			// DTE is read through the main thread, so this getter can be called from any thread.
			get { return AppHost.Invoke<PathLocation>(GetSolutionPath); }
		}

		public event ArgsEventHandler<IChangeSource, ServerEventArgs> Changed;

		public void OnSolutionChanged(ServerEventArgs args)
		{
			Changed?.Invoke(this, args);
		}

		private PathLocation GetSolutionPath()
		{
			string fullName = _DTE.Solution.FullName;
			// With no solution open, the default value is returned instead of throwing on path
			// parsing.
			if (DataExtensions.IsNullOrEmpty(fullName))
				return default(PathLocation);

			return new PathLocation(Path.GetDirectoryName(fullName), Path.GetFileName(fullName));
		}
	}

	private class SyncLock : LockToken
	{
	}
}
