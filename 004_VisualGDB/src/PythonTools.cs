/*
 * Finds, downloads or lets the user pick a Python interpreter for a PythonClientSubsystem, and
 * wraps it in a PythonEnvironment that builds command-line actions sharing one set of environment
 * variables (unbuffered output plus optional proxy variables). FindEnvironment tries the
 * subsystem's own location, then the global default, then a cache, and finally scans the installed
 * auxiliary packages. EnsurePython adds a prompt-and-download fallback when nothing is found.
 * PythonEnvironment can also bootstrap pip, install packages and create virtual environments
 * through Initialize. DependencyManifest turns markers and file timestamps into a fingerprint
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BSPEngine;
using MeldeTia.Tools;
using System.IO;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Legacy;
using ZalmeZa.Commands;
using VisualGDB.Backend.Packages;
using VisualGDB.Backend.Packages.DownloadablePackageCatalog;

class PythonLocator
{
	/// <summary>
	/// Shared instance, so the dependency cache below persists across callers; the public
	/// constructor still allows separate instances with their own caches.
	/// </summary>
	public static readonly PythonLocator Instance = new PythonLocator();

	[Flags]
	public enum SearchOptions
	{
		None = 0,
		Enabled = 1,
	}

	class PythonEnvironmentCache
	{
		/// <summary>
		/// Compared with the default struct Equals, so every field must match. Because Join never
		/// yields null, a captured key never equals the default m_CurrentSignature, and the first
		/// lookup always misses.
		/// </summary>
		public struct CacheKey
		{
			string ArchiveSignatures;
			string ArchiveVolumes;
			DateTime TimeStamp;

			public CacheKey(string[] archives, DateTime catalogLastWriteTime)
			{
				ArchiveVolumes = String.Join(";", archives ?? new string[0]);
				// A null archives array, as left by a failed volume lookup in CaptureCurrent, is
				// treated as empty here as well.
				ArchiveSignatures = String.Join(";", (archives ?? new string[0]).ArraySelect(x => GetPackageTimestamp(x)));
				TimeStamp = catalogLastWriteTime;
			}

			/// <summary>
			/// Returns "" when package.xml is absent or unreadable, so each archive still adds one
			/// entry and the entries stay aligned with ArchiveVolumes.
			/// </summary>
			static string GetPackageTimestamp(string directory)
			{
				try
				{
					string path = Path.Combine(directory, "package.xml");
					if (File.Exists(path))
						return File.GetLastWriteTime(path).ToFileTimeUtc().ToString();
				}
				catch { }
				return "";
			}

			/// <summary>
			/// Errors in either lookup are swallowed, leaving the catalog time at MinValue or the
			/// volume list null; the key is still usable for comparison.
			/// </summary>
			public static CacheKey CaptureCurrent()
			{
				DateTime timestamp = DateTime.MinValue;
				string[] volumes = null;

				try
				{
					var path = PackageCatalogProvider.GetFullLocalPath(false);
					if (File.Exists(path))
						timestamp = File.GetLastWriteTime(path);
				}
				catch { }

				try
				{
					volumes = CustomAuxiliaryPackage.GetArchiveVolumes();
				}
				catch { }

				return new CacheKey(volumes, timestamp);
			}
		}

		CacheKey m_CurrentSignature;
		Dictionary<ToolKey, PythonEnvironment> m_Data = new Dictionary<ToolKey, PythonEnvironment>();
		object m_Sync = new object();

		/// <summary>
		/// A stored null counts as a hit, because TryGetValue returns true for it, so a failed
		/// search is remembered until the signature changes.
		/// </summary>
		public bool TryGetCached(CacheKey signature, ToolKey toolKey, out PythonEnvironment result)
		{
			result = null;
			lock (m_Sync)
			{
				return m_CurrentSignature.Equals(signature) && m_Data.TryGetValue(toolKey, out result);
			}
		}

		/// <summary>
		/// A new signature drops every entry, since results for other tool keys may depend on the
		/// same catalog and archives; returns result so callers can store and return in one step.
		/// </summary>
		public PythonEnvironment Store(CacheKey signature, ToolKey toolKey, PythonEnvironment result)
		{
			lock (m_Sync)
			{
				if (!m_CurrentSignature.Equals(signature))
				{
					m_Data.Clear();
					m_CurrentSignature = signature;
				}
				m_Data[toolKey] = result;
				return result;
			}
		}
	}

	PythonEnvironmentCache m_DependencyCache = new PythonEnvironmentCache();

	static bool IsValidPythonDirectory(string path)
	{
		if (string.IsNullOrEmpty(path))
			return false;
		if (!File.Exists(Path.Combine(path, "python.exe")))
			return false;
		return true;
	}

	/// <summary>
	/// Explicit locations are checked first and bypass the cache, so a user-configured path always
	/// wins over installed packages.
	/// </summary>
	public PythonEnvironment FindEnvironment(PythonClientSubsystem subsystem)
	{
		string path = subsystem.PythonLocation;
		if (IsValidPythonDirectory(path))
			return new PythonEnvironment(path);

		path = AppHost.ActionRunner.Settings.Common.Tools.DefaultPythonLocation;
		if (IsValidPythonDirectory(path))
			return new PythonEnvironment(path);

		var cacheSignature = PythonEnvironmentCache.CacheKey.CaptureCurrent();

		PythonEnvironment result;
		if (m_DependencyCache.TryGetCached(cacheSignature, subsystem.Key, out result))
			return result;

		var installedTools = PackageInstaller.AuxiliaryPackages.CustomPackage.GetInstalledPackages();
		// Installed packages are tried newest version first; a missing version sorts as "".
		foreach (var installedTool in installedTools.OrderByDescending(x => x.Value.PackageVersion ?? "", new VersionComparer(false)))
		{
			if (!subsystem.IsInstalledSummaryCompatible(installedTool.Value))
				continue;

			string compatibleVersion = null;
			try
			{
				var vendorTools =
					PackageCatalogProvider.GetCatalog(false, PackageCatalogProvider.CatalogSource.Cached).Packages.OfType<AuxiliaryToolPackageSummary>()
						.Where(x => x.PackageID == installedTool.Value.PackageID).OrderByDescending(x => x.PackageVersion, new VersionComparer(false)).ToArray();

				// If the catalog's entry for exactly this installed version is judged
				// incompatible, the installed package is skipped as a whole.
				var nextClosest = vendorTools?.FirstOrDefault(x => x.PackageVersion == installedTool.Value.PackageVersion);
				if (nextClosest != null)
					if (!subsystem.IsInstalledSummaryCompatible(nextClosest.ToInstalledSummary()))
						continue;

				// vendorTools is newest first, so only versions newer than the installed one are
				// examined, and the first compatible one is kept. Example: catalog 3.12, 3.11,
				// 3.10 with 3.10 installed; if 3.12 is incompatible and 3.11 compatible,
				// compatibleVersion becomes "3.11".
				foreach (var tool in vendorTools)
				{
					if (tool.PackageVersion == installedTool.Value.PackageVersion)
						break;

					if (subsystem.IsInstalledSummaryCompatible(tool.ToInstalledSummary()))
					{
						compatibleVersion = tool.PackageVersion;
						break;
					}
				}
			}
			catch { }

			result = new PythonEnvironment(installedTool.Key, compatibleVersion);
			// The first compatible installed package ends the search.
			break;
		}

		// result may still be null here; it is cached as well, so repeated calls skip the scan.
		return m_DependencyCache.Store(cacheSignature, subsystem.Key, result);
	}

	/// <summary>
	/// Installs the newest catalog package the subsystem accepts into a version-specific directory;
	/// any count other than one installed job is treated as failure.
	/// </summary>
	public PythonEnvironment DownloadPython(PythonClientSubsystem subsystem)
	{
		var catalog = new PackageCatalog();
		var packages = catalog.FindPackages<AuxiliaryToolPackageSummary>(x => subsystem.IsInstalledSummaryCompatible(x.ToInstalledSummary()), false)
			.OrderByDescending(x => x.PackageVersion, new VersionComparer(false)).ToArray();

		if (packages.Length == 0)
			throw new Exception(string.Format("No pre-packaged Python is compatible with {0}. Please try downloading it manually.", subsystem));

		string targetDirectory = CustomAuxiliaryPackage.GetInstallDirectory(packages[0].PackageVersion);
		if (PackageInstaller.InstallPackages(new[] { packages[0].ToInstallationJob(targetDirectory, true) }.ToList(), false).Count != 1)
			throw new Exception("Package installation failed");

		packages[0].CreateSummaryFile(targetDirectory);
		return new PythonEnvironment(targetDirectory);
	}

	/// <summary>
	/// Declining the download throws OperationCanceledException. The subsystem is notified both for
	/// found and for downloaded environments, and the flag tells which.
	/// </summary>
	public PythonEnvironment EnsurePython(PythonClientSubsystem subsystem)
	{
		var environment = FindEnvironment(subsystem);
		bool downloaded = false;
		if (environment == null)
		{
			if (Dialogs2.AskYesNo(string.Format("Could not find a valid Python environment compatible with {0}. Would you like to try downloading it?", subsystem)))
			{
				environment = DownloadPython(subsystem);
				downloaded = true;
			}
			else
				throw new OperationCanceledException();
		}

		subsystem.OnEnvironmentLocated(environment, downloaded);
		return environment;
	}

	/// <summary>
	/// A null dialog result means cancel. The chosen directory is saved in settings, so the first
	/// check in FindEnvironment finds it next time.
	/// </summary>
	public static PythonEnvironment BrowseForPython(PythonClientSubsystem subsystem)
	{
		var request = new FileBrowseRequest(FileDialogType.Open, "Locate Python", "Python Interpreter|python.exe");
		string file = AppHost.GUIService.CommonDialogs.ShowFileDialog(request);
		if (file == null)
			throw new OperationCanceledException();

		subsystem.PythonLocation = Path.GetDirectoryName(file);
		AppHost.ActionRunner.Settings.Save();
		return new PythonEnvironment(subsystem.PythonLocation);
	}

	/// <summary>
	/// Takes env by ref so it can create the object when none exists; nothing is added when no
	/// proxy is set or export is off. Example: proxy "host:8080", user "u", password "p" gives
	/// "u:p@host:8080", written to http_proxy, https_proxy or both.
	/// </summary>
	public static void ApplyProxySettings(ref ModifiedEnvirionment env)
	{
		var settings = AppHost.ActionRunner.Settings.Common.Other;
		if (string.IsNullOrEmpty(settings.Proxy) || settings.ProxyVariable == VisualGDB.VisualGDBSettings.ProxyExportMode.None)
			return;

		if (env == null)
			env = new ModifiedEnvirionment();

		string proxy = settings.Proxy;
		if (!string.IsNullOrEmpty(settings.ProxyUserName))
			proxy = settings.ProxyUserName + ":" + settings.ProxyPassword + "@" + proxy;

		if (settings.ProxyVariable == VisualGDB.VisualGDBSettings.ProxyExportMode.Both || settings.ProxyVariable == VisualGDB.VisualGDBSettings.ProxyExportMode.HTTP)
			env.Records.Add(new ModifiedEnvirionment.Record("http_proxy", proxy));
		if (settings.ProxyVariable == VisualGDB.VisualGDBSettings.ProxyExportMode.Both || settings.ProxyVariable == VisualGDB.VisualGDBSettings.ProxyExportMode.HTTPS)
			env.Records.Add(new ModifiedEnvirionment.Record("https_proxy", proxy));
	}

	public PythonLocator()
	{
	}
}

class PythonEnvironment
{
	public enum InitializeMode
	{
		None,
		IfInvalid,
		Force,
		Reset,
		Skip,
	}

	public readonly string RootPath, PythonVersion;
	public override string ToString() { return RootPath; }

	readonly ModifiedEnvirionment m_Environment = new ModifiedEnvirionment();
	/// <summary>
	/// Selects the virtual layout, where the interpreter lives under scripts\ instead of the root.
	/// </summary>
	readonly bool isVirtual;

	public PythonEnvironment(string location, string version = null)
	{
		RootPath = location;
		PythonVersion = version;
		m_Environment.Records.Add(new ModifiedEnvirionment.Record("PYTHONUNBUFFERED", "1"));

		PythonLocator.ApplyProxySettings(ref m_Environment);
	}

	/// <summary>
	/// The chained constructor builds fresh records, which are then replaced by a clone of the
	/// original's, so variables set on the base environment carry over.
	/// </summary>
	protected PythonEnvironment(string location, PythonEnvironment original)
		: this(location, original.PythonVersion)
	{
		isVirtual = true;
		m_Environment = original.m_Environment.Clone();
	}

	/// <summary>
	/// Per-call variables are merged over the shared ones at generation time, so
	/// SetEnvironmentVariable affects actions generated after it.
	/// </summary>
	CommandLineAction GenerateAction(string cmd, string args, string workdir = null, ModifiedEnvirionment env = null)
	{
		CommandLineAction result = new CommandLineAction()
		{
			Command = cmd,
			Arguments = args,
			WorkingDirectory = workdir,
			Environment = ModifiedEnvirionment.Merge(m_Environment, env, true),
		};
		Diagnostics2.CommandLineEncoding.FixCommandLineActionEncoding(result, null);
		return result;
	}

	public CommandLineAction PythonCommand(string args, string workdir = null, ModifiedEnvirionment env = null)
	{
		return GenerateAction(isVirtual ? RootPath + @"\scripts\python.exe" : RootPath + @"\python.exe", args, workdir, env);
	}

	public CommandLineAction PipInstallCommand(string requirementsFile)
	{
		// The requirements path is quoted so paths with spaces survive.
		return PythonCommand(@"-m pip install --no-warn-script-location -r """ + requirementsFile + @"""");
	}

	public CommandLineAction ScriptCommand(string scriptName, string args, string workdir = null, ModifiedEnvirionment env = null)
	{
		return GenerateAction(RootPath + @"\scripts\" + scriptName, args, workdir, env);
	}

	/// <summary>
	/// Appends a record without checking for an existing key.
	/// </summary>
	public void SetEnvironmentVariable(string key, string value)
	{
		m_Environment.Records.Add(new ModifiedEnvirionment.Record(key, value));
	}

	string m_cachedVersion;
	/// <summary>
	/// Set only after a read that did not throw, so a failed read is retried on the next access,
	/// while a missing package.xml is cached as a null version.
	/// </summary>
	bool cacheWasAttempted;

	/// <summary>
	/// Returns no steps when pip already exists in site-packages. Otherwise it returns two steps:
	/// download get-pip.py into a temp .py file, then run it and delete the file. The order matters
	/// because the second step runs the file the first writes.
	/// </summary>
	public ActionStep[] GetBootstrapTasks()
	{
		if (Directory.Exists(Path.Combine(RootPath, @"lib\site-packages\pip")))
			return new ActionStep[0];

		var pipInstaller = Path.ChangeExtension(AppHost.GetTempFileName(), ".py");

		var step1 = new ActionStep("Downloading pip", null)
		{
			OnCompleted = status =>
			{
				string url;
				var size = AppHost.VisualGDBProfileUpdater.GetURLSize("https://bootstrap.pypa.io/get-pip.py", out url);
				if (url == null)
					throw new Exception("Failed to download pip script");

				PackageInstaller.DownloadFile(URLWithParameters.FromSingleURL(url), size, null, 1, status,
					pipInstaller, null);
			}
		};
		var step2 = new ActionStep("Installing pip", PythonCommand(@"""" + pipInstaller + @"""")) { OnCompleted = status => { try { File.Delete(pipInstaller); } catch { } } };
		return new[] { step1, step2 };
	}

	public void InstallPackages(string packages, string projectName, HelpTopics.HelpTopic? helpTopic)
	{
		// Bootstrap steps come first so pip exists before the install; the packages string is
		// passed to pip unquoted.
		var actions = GetBootstrapTasks().AppendSlow(new ActionStep("Installing packages", PythonCommand("-m pip install " + packages)));
		ProgramRunner.InstallPackages(actions.ToArray(), "Instlaling dependencies", projectName, true, null, helpTopic);
	}

	public string PackageVersion
	{
		get
		{
			if (!cacheWasAttempted)
			{
				try
				{
					string path = Path.Combine(RootPath, "package.xml");
					if (File.Exists(path))
					{
						var pkg = XmlTools.LoadObject<InstalledAuxiliaryPackageSummary>(path, new Type[0]);
						m_cachedVersion = pkg.PackageVersion;
					}
					cacheWasAttempted = true;
				}
				catch
				{
				}
			}
			return m_cachedVersion;
		}
	}

	/// <summary>
	/// None returns null when setup would be needed, instead of doing it. IfInvalid repairs only
	/// when not cached, Force always repairs, Reset wipes the folder first and ignores errors, and
	/// Skip never repairs.
	/// </summary>
	public VirtualPythonEnvironment Initialize(string location, DependencyManifest desc, InitializeMode mode)
	{
		if (desc == null)
			throw new ArgumentNullException("desc");

		var environment = new VirtualPythonEnvironment(location, this, desc);
		bool shouldWarn;

		switch (mode)
		{
			case InitializeMode.None:
			case InitializeMode.IfInvalid:
				shouldWarn = !environment.IsCached;
				break;

			case InitializeMode.Force:
				shouldWarn = true;
				break;

			case InitializeMode.Reset:
				try { PackageInstaller.CleanupPackageFolder(location); } catch { }
				shouldWarn = true;
				break;

			case InitializeMode.Skip:
				shouldWarn = false;
				break;

			default:
				throw new ArgumentException("Invalid value of mode");
		}

		if (shouldWarn)
		{
			if (mode == InitializeMode.None)
				return null;

			ProgramRunner.InstallPackages(environment.GetRepairAction(),
				"Initializing Python Environment", "Failed to initialize virtual Python environment", true, null, default(HelpTopics.HelpTopic?));
			// Saved only after the repair action runs, so the next IfInvalid call sees the
			// environment as cached.
			environment.SaveCacheAfterInitialization(null);
		}
		return environment;
	}
}

public class DependencyManifest
{
	public static DependencyManifest CreateFromFiles(params string[] files)
	{
		var result = new DependencyManifest();
		result.FilePaths.AddRange(files);
		return result;
	}

	public static DependencyManifest CreateFromMarkers(params string[] markers)
	{
		var result = new DependencyManifest();
		result.Markers.AddRange(markers);
		return result;
	}

	/// <summary>
	/// Markers appear as "*name*" lines and existing files as "fullpath|utc-filetime". Missing or
	/// unreadable files are left out, so deleting or touching a file changes the result.
	/// </summary>
	public string Fingerprint
	{
		get
		{
			var sb = new StringBuilder();
			foreach (var marker in Markers)
				sb.AppendLine("*" + marker + "*");

			foreach (var file in FilePaths)
			{
				try
				{
					if (File.Exists(file))
						sb.AppendLine(string.Format("{0}|{1}", Path.GetFullPath(file), File.GetLastWriteTime(file).ToFileTimeUtc()));
				}
				catch
				{
				}
			}
			return sb.ToString();
		}
	}

	public List<string> Markers = new List<string>();
	public List<string> FilePaths = new List<string>();
}
