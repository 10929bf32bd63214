using System.IO;
using VisualGDB.Backend.Packages;
using VisualGDB.ExternalProjectSubsystems.Embedded;

/// <summary>
/// An SDK or tool that runs Python scripts (ESP-IDF, mbed, nRF Connect, the Pico SDK, or a Python
/// chosen by hand): says which Python suits it, where the user keeps it, and prepares a Python
/// that was found or downloaded for it.
/// </summary>
public abstract partial class PythonClientSubsystem
{
	public readonly PythonClientType Type;

	/// <summary>
	/// The version of the SDK that needs Python; null when it is not known.
	/// </summary>
	public readonly string Version;

	string _PythonLocation, _DisplayName;

	protected PythonClientSubsystem(PythonClientType type, string version)
	{
		Type = type;
		Version = version;
	}

	public ToolKey Key => new ToolKey(Type, Version);

	/// <summary>
	/// The folder of the Python that the user chose for this client (holding python.exe); null
	/// to look for one.
	/// </summary>
	public virtual string PythonLocation
	{
		get => _PythonLocation;
		set => _PythonLocation = value;
	}

	/// <summary>
	/// The client as messages name it ("ESPIDF 4.4").
	/// </summary>
	public virtual string DisplayName
	{
		get => _DisplayName ?? (Version == null ? Type.ToString() : Type + " " + Version);
		set => _DisplayName = value;
	}

	public override string ToString() => DisplayName;

	/// <summary>
	/// Whether a packaged Python (as its package.xml describes it) can serve this client: any
	/// package with a known version, unless a client narrows it down.
	/// </summary>
	public virtual bool IsInstalledSummaryCompatible(InstalledAuxiliaryPackageSummary summary)
	{
		return summary?.PackageVersion != null;
	}

	/// <summary>
	/// Called once a Python for the client was found, or downloaded at the user's request.
	/// </summary>
	internal void OnEnvironmentLocated(PythonEnvironment environment, bool downloaded)
	{
		ConfigureProject(environment, downloaded);
	}

	/// <summary>
	/// A freshly downloaded Python needs the extra checks; the user has agreed to set it up.
	/// </summary>
	internal virtual void ConfigureProject(PythonEnvironment environment, bool extraValidationRequired)
	{
		if (extraValidationRequired)
			EnsureEnvironment(environment, true);
	}

	/// <summary>
	/// Gives the Python what every client needs (pip); clients add their own packages after this.
	/// Without interactive, the user has not been asked yet.
	/// </summary>
	internal virtual void EnsureEnvironment(PythonEnvironment environment, bool interactive)
	{
		var tasks = environment.GetBootstrapTasks();
		if (tasks.Length > 0)
			ProgramRunner.InstallPackages(tasks, "Preparing Python for " + DisplayName, "Failed to prepare Python", true, null, null);
	}

	/// <summary>
	/// A Python installation given by name and folder instead of being found automatically.
	/// </summary>
	public class LocalPythonClient : PythonClientSubsystem
	{
		readonly string _Name;
		readonly string _Location;

		public LocalPythonClient(string name, string location) : base(VisualGDB.ExternalProjectSubsystems.Embedded.PythonClientType.Manual, null)
		{
			_Name = name;
			_Location = location;
		}

		internal override void ConfigureProject(PythonEnvironment project, bool extraValidationRequired)
		{
			base.ConfigureProject(project, extraValidationRequired);
		}

		public bool? IsInstalled()
		{
			// Returns null, not false, when no interpreter is found, so absence stays "unknown".
			if (InstallPath != null && File.Exists(Path.Combine(InstallPath, "Scripts/python.exe")))
				return true;
			return null;
		}

		/// <summary>
		/// The name is fixed at construction; setting it has no effect.
		/// </summary>
		public override string DisplayName { get => _Name; set { } }
		public string InstallPath => _Location;
	}
}
