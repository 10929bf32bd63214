using System.IO;
using VisualGDB.Backend.Qemu;

/// <summary>
/// The QEMU virtual machines that the user has set up, and where QEMU itself is installed; kept in
/// QemuVMs.xml in the program's data folder.
/// </summary>
internal class AppSettingsHost
{
	public class ToolSettings
	{
		/// <summary>
		/// The folder of the QEMU programs (qemu-system-*).
		/// </summary>
		public string ToolDirectory;
	}

	public class QemuSubsystemSettings
	{
		public ToolSettings Tools = new ToolSettings();
		public QemuVMSettings[] VirtualMachines = new QemuVMSettings[0];

		public void Save() => BSPEngine.XmlTools.SaveObject(this, SettingsFile);
	}

	static AppSettingsHost _Instance;

	public static AppSettingsHost Instance => _Instance ?? (_Instance = new AppSettingsHost());

	public readonly QemuSubsystemSettings Settings;

	static string SettingsFile => Path.Combine(AppHost.DataDirectory, "QemuVMs.xml");

	AppSettingsHost()
	{
		Settings = File.Exists(SettingsFile) ? BSPEngine.XmlTools.LoadObject<QemuSubsystemSettings>(SettingsFile) : new QemuSubsystemSettings();
	}
}
