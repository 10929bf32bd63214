/*
 * WPF window that reads a crash dump path and an optional /32bit flag from the command line, binds
 * its XAML to itself, and lets the user open the dump's folder, open web pages, or close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace EngineCrashReporter
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
			DataContext = this;

			// args[0] is the executable, so the dump path is args[1]; a missing file leaves
			// CrashDumpFile null.
			string [] args = Environment.GetCommandLineArgs();
			if(args.Length >= 2 && File.Exists(args[1]))
				CrashDumpFile = args[1];

			foreach(var arg in args)
				if(arg?.Trim() == "/32bit")
					lbl32Bit.Visibility = Visibility.Visible;
		}

		public string CrashDumpFile { get; private set; }

		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			// Rechecked because the dump may be deleted after startup.
			if((CrashDumpFile != null) && File.Exists(CrashDumpFile))
				Process.Start(Path.GetDirectoryName(CrashDumpFile));
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://vendor.example/support");
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Settings_Click(object sender, RoutedEventArgs e)
		{
			Process.Start("https://product.example/settings");
		}
	}
}
