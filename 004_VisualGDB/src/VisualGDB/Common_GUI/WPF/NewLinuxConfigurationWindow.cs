using VisualGDB.Backend.Subsystems;
using System.Linq;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Project;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Adds a configuration that builds and runs the project on a Linux machine (New Linux
	/// Configuration): one of the saved SSH hosts, the project's build host first.
	/// </summary>
	internal class NewLinuxConfigurationWindow : NewConfigurationWindowBase
	{
		readonly ComboBox _Host = new ComboBox { IsEditable = true, Margin = new System.Windows.Thickness(2) };

		public NewLinuxConfigurationWindow()
			: base("New Linux Configuration")
		{
			Fields.Children.Add(new Label { Content = "Linux machine (user@host):" });
			Fields.Children.Add(_Host);
			_Host.ItemsSource = SshSettingsStore.Default.Connections.Select(c => c.UserName + "@" + c.HostName).Distinct().ToArray();
		}

		protected override string KindSuffix => "Linux";

		protected override string ValidateFields() => ParseHost() == null ? "Please specify the Linux machine as user@host" : null;

		RemoteHostSettings ParseHost()
		{
			string text = (_Host.Text ?? "").Trim();
			int at = text.IndexOf('@');
			if (at <= 0 || at == text.Length - 1)
				return null;
			return new RemoteHostSettings { UserName = text.Substring(0, at), HostName = text.Substring(at + 1), Transport = TransportType.SSH };
		}

		protected override ProjectSubsystemSettingsBase CreateProjectSettings(PathSegments context)
		{
			return new LinuxProjectSubsystemSettings { BuildHost = ParseHost() };
		}
	}
}
