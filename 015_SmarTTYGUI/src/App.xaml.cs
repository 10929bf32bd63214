using System;
using System.Windows;
using Dravidor.GUI.WPF;
using ManagedLibSSH2;
using VisualTTY;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Interaction logic for App.xaml: reads the command line, signs in to the machine it names
	/// (or lets the user pick a saved connection) and runs the main window until it closes.
	/// </summary>
	public partial class App : Application
	{
		void Application_Startup(object sender, StartupEventArgs e)
		{
			var service = new GUIService("SmarTTY", typeof(App).Assembly, null);
			SSHConnectionSettings requested;
			try
			{
				requested = SmarTTYCommandLine.Parse(e.Args).ResolveSettings(SshSettingsStore.Default);
			}
			catch (Exception ex)
			{
				MessageBoxes.Error(ex.Message + "\r\n\r\n" + SmarTTYCommandLine.Usage);
				Shutdown(1);
				return;
			}

			SSHSession session;
			SSHConnectionSettings settings;
			if (requested != null)
			{
				var controller = new ConnectionSelectionWindow.ControllerImpl(service, false, null, CommonGUIPreferences.Load(), true);
				controller.BeginSSHConnection(requested);
				session = controller.CreatedSession;
				settings = controller.SelectedSettings;
			}
			else
			{
				var dlg = new ConnectionSelectionWindow(service, false);
				if (dlg.ShowDialog() != true)
				{
					Shutdown();
					return;
				}
				session = dlg.Controller.CreatedSession;
				settings = dlg.Controller.SelectedSettings;
			}

			if (session == null)
			{
				Shutdown();
				return;
			}

			var window = new MainWindow(service, session, settings);
			MainWindow = window;
			ShutdownMode = ShutdownMode.OnMainWindowClose;
			window.Show();
		}
	}
}
