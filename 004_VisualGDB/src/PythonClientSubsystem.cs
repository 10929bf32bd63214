using System.IO;

public abstract partial class PythonClientSubsystem
{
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
