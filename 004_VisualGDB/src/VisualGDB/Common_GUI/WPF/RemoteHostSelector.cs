using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualTTY;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Picks one of the SSH hosts that the user has set up. SelectedHost is the chosen host (null
	/// while none is chosen) and follows the list both ways.
	/// </summary>
	public class RemoteHostSelector : UserControl
	{
		public static readonly DependencyProperty SelectedHostProperty = DependencyProperty.Register(nameof(SelectedHost), typeof(RemoteHostSettings), typeof(RemoteHostSelector),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((RemoteHostSelector)d).ShowHost((RemoteHostSettings)e.NewValue)));

		readonly ComboBox _Hosts = new ComboBox();
		readonly RemoteHostSettings[] _KnownHosts;

		public RemoteHostSelector()
		{
			SshSettingsStore store = AppHost.ActionRunner?.Connections.SshSettingsStore ?? SshSettingsStore.Default;
			_KnownHosts = store.Connections.Select(c => new RemoteHostSettings { HostName = c.HostName, UserName = c.UserName, Transport = TransportType.SSH }).ToArray();
			_Hosts.ItemsSource = _KnownHosts;
			// A host set from outside that is not in the list leaves the list empty and stays set.
			_Hosts.SelectionChanged += (s, e) =>
			{
				if (_Hosts.SelectedItem is RemoteHostSettings host)
					SelectedHost = host;
			};
			Content = _Hosts;
		}

		public RemoteHostSettings SelectedHost
		{
			get => (RemoteHostSettings)GetValue(SelectedHostProperty);
			set => SetValue(SelectedHostProperty, value);
		}

		void ShowHost(RemoteHostSettings host)
		{
			var item = _KnownHosts.FirstOrDefault(h => RemoteHostSettings.AreEqual(h, host));
			if (_Hosts.SelectedItem != item)
				_Hosts.SelectedItem = item;
		}

		/// <summary>
		/// Selects the stored host that the text names ("user@host", or a host name alone); false
		/// when none matches, and the selection stays.
		/// </summary>
		public bool TrySelectMatchingEntry(string text)
		{
			var item = _KnownHosts.FirstOrDefault(h => h.ToString() == text) ?? _KnownHosts.FirstOrDefault(h => SSHConnectionSettings.HostNamesEqual(h.HostName, text));
			if (item == null)
				return false;
			SelectedHost = item;
			return true;
		}
	}
}
