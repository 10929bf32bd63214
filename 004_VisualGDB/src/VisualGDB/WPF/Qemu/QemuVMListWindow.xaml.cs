using System.Windows;

namespace VisualGDB.WPF.Qemu
{
	/// <summary>
	/// Lists the QEMU virtual machines and where QEMU is installed; OK saves the settings.
	/// </summary>
	public partial class QemuVMListWindow : Window
	{
		readonly AppSettingsHost.QemuSubsystemSettings _Settings;

		QemuVMListWindow(AppSettingsHost.QemuSubsystemSettings settings)
		{
			_Settings = settings;
			DataContext = settings;
			InitializeComponent();
		}

		void OK_Click(object sender, RoutedEventArgs e)
		{
			_Settings.Save();
			DialogResult = true;
		}

		/// <summary>
		/// Shows the window and returns when the user has closed it.
		/// </summary>
		internal static void Run(AppSettingsHost.QemuSubsystemSettings settings, Window owner)
		{
			new QemuVMListWindow(settings) { Owner = owner }.ShowDialog();
		}
	}
}
