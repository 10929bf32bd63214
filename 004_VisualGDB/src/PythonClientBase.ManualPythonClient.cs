using System.IO;

public abstract partial class PythonClientBase
{
	public class ManualPythonClient : PythonClientBase
	{
		readonly string m_Location;
		readonly string m_InstallDirectory;

		public ManualPythonClient(string location, string installDirectory) : base(PythonClientType.Manual, null)
		{
			m_Location = location;
			m_InstallDirectory = installDirectory;
		}

		internal override void ApplyState(SettingsContext context, bool value)
		{
			base.ApplyState(context, value);
		}

		/// <summary>
		/// This returns null, not false, when python.exe is not found, so the result is either true
		/// or unknown.
		/// </summary>
		public bool? IsInstalled()
		{
			if (InstallDirectory != null && File.Exists(Path.Combine(InstallDirectory, "Scripts/python.exe")))
				return true;
			return null;
		}

		public override string Location
		{
			get { return m_Location; }
			// Assignments are ignored, so the location given to the constructor always stays in
			// effect.
			set { }
		}

		public string InstallDirectory
		{
			get { return m_InstallDirectory; }
		}
	}
}
