using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Dravidor.GUI.Portable.Services;
using ManagedLibSSH2;
using VisualTTY;
using VisualTTY.Backend;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Interaction logic for ConnectionSelectionWindow.xaml: picks a saved SSH connection (or
	/// makes a new one) and signs in; the dialog ends with true once a session is created.
	/// </summary>
	public partial class ConnectionSelectionWindow : Window
	{
		public ControllerImpl Controller { get; }

		public ConnectionSelectionWindow(PortableGUIService service, bool allowRawConnections)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(service, allowRawConnections, null, CommonGUIPreferences.Load() ?? new CommonGUIPreferences(), false);
			Controller.LoadConnections();
			Controller.CloseRequested += r => DialogResult = r;
		}

		void Connect_Click(object sender, RoutedEventArgs e)
		{
			if (lstConnections.SelectedItem is IConnectionSettingsWrapper wrapper)
				Controller.ConnectWithSettings(wrapper);
		}

		void New_Click(object sender, RoutedEventArgs e)
		{
			Controller.BeginSSHConnection(new SSHConnectionSettings(), true);
		}

		/// <summary>
		/// One entry of the connection list.
		/// </summary>
		public interface IConnectionSettingsWrapper
		{
			string Title { get; }
			SSHConnectionSettings Settings { get; }
		}

		class SSHConnectionWrapper : IConnectionSettingsWrapper
		{
			public SSHConnectionSettings Settings { get; set; }
			public string Title => Settings.DisplayName;
			public override string ToString() => Title;
		}

		/// <summary>
		/// Lists the saved connections and signs in to one: directly when nothing needs to be
		/// typed (a key without passphrase, a saved password), else through the new-connection
		/// dialog. A created session is in CreatedSession when SessionCreated is raised.
		/// </summary>
		public class ControllerImpl : IDisposable
		{
			readonly PortableGUIService _Service;
			readonly CustomizationForSmarTTY _Customization;
			readonly CommonGUIPreferences _Preferences;
			readonly bool _Embedded;

			public ObservableCollection<IConnectionSettingsWrapper> Connections { get; } = new ObservableCollection<IConnectionSettingsWrapper>();
			public SSHSession CreatedSession { get; private set; }
			public SSHConnectionSettings SelectedSettings { get; private set; }
			public bool AllowRawConnections { get; }

			public event Action SessionCreated;
			public event Action<bool?> CloseRequested;

			public ControllerImpl(PortableGUIService service, bool allowRawConnections, CustomizationForSmarTTY customization, CommonGUIPreferences preferences, bool embedded)
			{
				_Service = service;
				AllowRawConnections = allowRawConnections;
				_Customization = customization;
				_Preferences = preferences ?? new CommonGUIPreferences();
				_Embedded = embedded;
				if (embedded)
					LoadConnections();
			}

			/// <summary>
			/// The saved SSH connections, by name or by last use as the preferences say.
			/// </summary>
			public void LoadConnections()
			{
				Connections.Clear();
				if (!_Preferences.ShownConnections.SSH && (_Preferences.ShownConnections.Serial || _Preferences.ShownConnections.Telnet))
					return;
				var all = SshSettingsStore.Default.Connections;
				var sorted = _Preferences.SortMode == ConnectionSortMode.Name
					? all.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
					: all.OrderByDescending(c => c.LastConnectionTime);
				foreach (var c in sorted)
					Connections.Add(new SSHConnectionWrapper { Settings = c });
			}

			public void ConnectWithSettings(IConnectionSettingsWrapper wrapper) => BeginSSHConnection(wrapper.Settings);

			/// <summary>
			/// Signs in with the settings; when that needs input or fails, the new-connection
			/// dialog takes over (always, with forceDialog).
			/// </summary>
			public void BeginSSHConnection(SSHConnectionSettings settings, bool forceDialog = false)
			{
				SSHSession session = null;
				if (!forceDialog && !string.IsNullOrEmpty(settings.HostName) && !string.IsNullOrEmpty(settings.UserName))
				{
					string password = NewConnectionController.DecryptSavedPassword(settings);
					if (settings.AuthenticationType != AuthType.Password || password != null)
					{
						try
						{
							session = SSHSession.Connect(settings, password);
							settings.UpdateLastConnectionTime();
						}
						catch (Exception ex)
						{
							_Service?.LogLine("Connecting to " + settings.DisplayName + " failed: " + ex.Message);
						}
					}
				}
				if (session == null)
				{
					var dlg = new NewSSHConnectionWindow(settings, _Customization, _Service);
					if (dlg.ShowDialog() != true || dlg.Controller.CreatedSession == null)
						return;
					session = dlg.Controller.CreatedSession;
					settings = dlg.Controller.Settings;
				}
				SelectedSettings = settings;
				CreatedSession = session;
				SessionCreated?.Invoke();
				if (!_Embedded)
					CloseRequested?.Invoke(true);
			}

			public void Dispose()
			{
				SessionCreated = null;
				CloseRequested = null;
				Connections.Clear();
			}
		}
	}
}
