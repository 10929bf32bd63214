/*
 * Dialog for editing serial or TCP terminal settings on the object returned by Clone, read back
 * through Settings and SaveSettings after it closes. The nested ControllerImpl is the data
 * context: it shows the serial or TCP section by connection type, keeps the TCP endpoint as
 * "host:port" text and parses it back into a Tcp connection object, estimates serial throughput,
 * and edits colours through a Windows Forms picker. List and text changes call UpdateMaximumSpeed,
 * while Test and, when testOnOK is set, OK parse the endpoint and test the connection.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using ZalmeZa.Terminal.LowLevel;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Interaction logic for RawConnectionSettingsWindow.xaml
	/// </summary>
	public partial class RawConnectionSettingsWindow : Window
	{
		private readonly ControllerImpl _Controller;
		/// <summary>
		/// When true, OK closes the dialog only after a successful connection test.
		/// </summary>
		private bool _TestOnOK;

		public RawConnectionSettingsWindow(DeviceTerminalSettings settings, bool testOnOK, bool showSaveCheckbox)
		{
			InitializeComponent();
			DataContext = _Controller = new ControllerImpl(settings, showSaveCheckbox);
			_TestOnOK = testOnOK;
		}

		/// <summary>
		/// Meant to be read after closing, once OnClosed has applied the typed TCP endpoint.
		/// </summary>
		public DeviceTerminalSettings Settings => _Controller.Settings;

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// The typed endpoint is written back into Settings on every close, including Cancel,
			// unless its port cannot be parsed.
			try { _Controller.ApplyTCPEndpoint(); } catch (FormatException) { }
		}

		public bool SaveSettings => _Controller.SaveSettings;

		/// <summary>
		/// View model bound by the XAML; PropertyChanged is raised only for TCPEndpoint,
		/// MaximumSpeed, EffectiveDisplayMode and HexModeEnabled, so the other properties are read
		/// once by their bindings.
		/// </summary>
		private class ControllerImpl : System.ComponentModel.INotifyPropertyChanged
		{
			public DeviceTerminalSettings Settings { get; set; } = new DeviceTerminalSettings();
			public bool SaveSettings { get; set; } = true;
			public DeviceTerminalSettings.LineEndingType[] LineEndings { get; } = { default(DeviceTerminalSettings.LineEndingType), DeviceTerminalSettings.LineEndingType.CR, DeviceTerminalSettings.LineEndingType.CRLF };
			public DeviceTerminalSettings.CharacterDisplayMode[] DisplayModes { get; } = { default(DeviceTerminalSettings.CharacterDisplayMode), DeviceTerminalSettings.CharacterDisplayMode.Hex };
			/// <summary>
			/// Null whenever the connection is not serial.
			/// </summary>
			public DeviceTerminalSettings.ConnectionSettings.Serial SerialSettings => Settings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
			Visibility _SaveCheckboxVisibility;


			public ControllerImpl(DeviceTerminalSettings settings, bool showSaveCheckbox)
			{
				Settings = settings.Clone();
				_SaveCheckboxVisibility = showSaveCheckbox ? Visibility.Visible : Visibility.Collapsed;

				// A connection that is neither serial nor TCP leaves both visibilities at their
				// default, Visible, and SerialSettingsHeader null.
				if (Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial ss)
				{
					SerialSettingsHeader = ss.ComPortName + " settings";
					SerialSettingsVisibility = Visibility.Visible;
					TCPSettingsVisibility = Visibility.Collapsed;

				}
				else if (Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Tcp ts)
				{
					SerialSettingsVisibility = Visibility.Collapsed;
					TCPSettingsVisibility = Visibility.Visible;
					// An empty host leaves TCPEndpoint null, so the endpoint box starts empty.
					if (!string.IsNullOrEmpty(ts.Host))
						TCPEndpoint = ts.Host + ":" + ts.Port.ToString();
				}
			}

			public string SerialSettingsHeader { get; }
			public Visibility SerialSettingsVisibility { get; }
			public Visibility TCPSettingsVisibility { get; }
			public Visibility SaveCheckboxVisibility => _SaveCheckboxVisibility;

			string _TCPEndpoint;
			public string TCPEndpoint { get => _TCPEndpoint; set { _TCPEndpoint = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(TCPEndpoint))); OnSettingsChanged(); } }

			string _MaximumSpeed;
			public string MaximumSpeed { get => _MaximumSpeed; set { _MaximumSpeed = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(MaximumSpeed))); } }
			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

			public void UpdateMaximumSpeed()
			{
				OnSettingsChanged();

				var ss = SerialSettings?.AdvancedSettings;
				if (ss == null)
				{
					MaximumSpeed = "unknown";
					return;
				}


				// Counts in half-bits so that 1.5 stop bits stays an integer: each data bit adds
				// 2, the start bit 2 and a parity bit 2.
				int bitsPerBaud = ss.DataBits * 2;
				bitsPerBaud += 2;

				if (ss.Parity != DeviceTerminalSettings.ConnectionSettings.Serial.Parity.None)
					bitsPerBaud += 2;

				// A StopBits value not listed here adds nothing to the frame length.
				switch (ss.StopBits)
				{
					case DeviceTerminalSettings.ConnectionSettings.Serial.StopBits.One: bitsPerBaud += 2; break;
					case DeviceTerminalSettings.ConnectionSettings.Serial.StopBits.Two: bitsPerBaud += 4; break;
					case DeviceTerminalSettings.ConnectionSettings.Serial.StopBits.OnePointFive: bitsPerBaud += 3; break;
				}

				// The factor 2 undoes the half-bit units. Example: 9600 baud, 8N1 gives
				// 8*2+2+2 = 20 half-bits, so 9600*2/20 = 960 bytes/s.
				double speed = ss.BaudRate * 2d / bitsPerBaud;
				// Uses 1024-based units: 2048 bytes/s shows as "2.0 KB/s", and 960 stays "960.0
				// bytes/s".
				if (speed > 1048576)
					MaximumSpeed = $"{speed / 1048576:f1} MB/s";
				else if (speed > 1024)
					MaximumSpeed = $"{speed / 1024:f1} KB/s";
				else
					MaximumSpeed = $"{speed:f1} bytes/s";
			}

			public void OnSettingsChanged()
			{
			}

			/// <summary>
			/// Replaces a Tcp connection with one parsed from TCPEndpoint and leaves serial
			/// settings as they are; int.Parse inside EffectiveConnectionSettings can throw here.
			/// </summary>
			public void ApplyTCPEndpoint()
			{
				if (Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Tcp)
					Settings.Connection = EffectiveConnectionSettings;
			}

			/// <summary>
			/// Applies the endpoint first so the tested values are the ones Settings will hold; the
			/// returned string is shown as the target name in the success message.
			/// </summary>
			public string TestConnectionOrThrow()
			{
				ApplyTCPEndpoint();
				return DeviceTerminal.TestConnectionOrThrow(EffectiveConnectionSettings);
			}

			/// <summary>
			/// Derived from EffectiveDisplayMode, which is why that setter raises change
			/// notifications for both properties.
			/// </summary>
			public bool HexModeEnabled => EffectiveDisplayMode != EffectiveDisplayMode.CharacterMode;
			public EffectiveDisplayMode EffectiveDisplayMode
			{
				get => _EffectiveDisplayMode;
				set
				{
					_EffectiveDisplayMode = value;
					PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(EffectiveDisplayMode)));
					PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HexModeEnabled)));
				}
			}
			EffectiveDisplayMode _EffectiveDisplayMode;
			public DeviceTerminalSettings.ConnectionSettings EffectiveConnectionSettings
			{
				get
				{
					// Serial connections are returned as stored; only TCP settings are rebuilt
					// from text, as a new Tcp object on every read.
					if (Settings.Connection is DeviceTerminalSettings.ConnectionSettings.Serial)
						return SerialSettings;
					var endpoint = TCPEndpoint ?? "";
					int i = endpoint.IndexOf(':');
					string host;
					int port;
					if(i == -1)
					{
						host = endpoint;
						port = 0;
					}
					else
					{
						host = endpoint.Substring(0, i);
						port = int.Parse(endpoint.Substring(i + 1));
					}
					return new DeviceTerminalSettings.ConnectionSettings.Tcp
					{
						Host = host,
						Port = port
					};
				}
			}


			/// <summary>
			/// Finds the colour behind a clicked Border through its Background binding path, which
			/// must have exactly two parts such as "Group.Color": the first names a property of the
			/// data context, the second a ColorWrapper property on that value.
			/// </summary>
			public void EditColor(Border b)
			{
				var be = b.GetBindingExpression(Border.BackgroundProperty);
				string path = be?.ParentBinding?.Path?.Path;
				var dataContext = b.DataContext;
				if (path == null || dataContext == null)
					return;
				var parts = path.Split('.');
				if (parts.Length != 2)
					return;

				var container = dataContext.GetType().GetProperty(parts[0]);
				if (container == null)
					return;

				var sh = container.GetValue(dataContext);
				var prop = sh.GetType().GetProperty(parts[1]);
				if (prop == null)
					return;

				var value = prop.GetValue(sh);
				if (value is DeviceTerminalSettings.ColorWrapper cw)
				{
					var dlg = new System.Windows.Forms.ColorDialog()
					{
						Color = ColorConverters.ToWinformsColor(cw),
					};
					if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
						return;

					var nc = ColorConverters.FromWinformsColor(dlg.Color);
					// Reassigning the container after setting the colour also stores the change
					// when the container is a struct, since GetValue then returned a boxed copy;
					// UpdateTarget refreshes the Border from the source.
					prop.SetValue(sh, nc);
					container.SetValue(dataContext, sh);
					be.UpdateTarget();
					OnSettingsChanged();
				}
			}
		}

		/// <summary>
		/// Each change in the serial lists or the typed values recomputes the speed estimate.
		/// </summary>
		private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			_Controller.UpdateMaximumSpeed();
		}

		private void Test_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var name = _Controller.TestConnectionOrThrow();
				MessageBoxes.Info($"Connection test to {name} succeeded. Your settings appear to be valid.");
			}
			catch(Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		private void Border_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is Border b)
				_Controller.EditColor(b);
		}

		private void RaiseSettingsChangedEvent(object sender, RoutedEventArgs e)
		{
			_Controller?.OnSettingsChanged();
		}

		private void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			_Controller.UpdateMaximumSpeed();
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			// A failed test shows the error and leaves the dialog open for correction.
			if (_TestOnOK)
			{
				try
				{
					_Controller.TestConnectionOrThrow();
					DialogResult = true;
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}
			else
				DialogResult = true;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

	}
}
