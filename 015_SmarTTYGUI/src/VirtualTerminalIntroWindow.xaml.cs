using System.Windows;
using ManagedLibSSH2.Settings;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Interaction logic for VirtualTerminalIntroWindow.xaml: asks on first use whether a new tab
	/// is a smart terminal (true) or a regular one (false).
	/// </summary>
	public partial class VirtualTerminalIntroWindow : Window
	{
		public VirtualTerminalIntroWindow(GlobalSettings settings)
		{
			InitializeComponent();
			MainWindow.ApplyTheme(this, settings.Theme, ref _ThemeDictionary);
		}

		ResourceDictionary _ThemeDictionary;

		void Virtual_Click(object sender, RoutedEventArgs e) => DialogResult = true;
		void Regular_Click(object sender, RoutedEventArgs e) => DialogResult = false;
	}
}
