/*
 * Endpoint entries for a terminal endpoint list. A serial endpoint is identified by port name and
 * carries advanced port settings, and a TCP endpoint wraps its connection settings. Each supplies
 * a display name, an icon and a settings-panel provider.
 */
using System;
using System.ComponentModel;
using BSPEngine;
using ZalmeZa.Terminal.LowLevel;

public partial class TerminalEndpoints : SearchResultsBase, ITerminalEndpointList, ISelectionSource, INotifyPropertyChanged
{
	private class SerialEndpoint : EndpointBase
	{
		public string PortName;

		public VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings PortSettings;

		public override string Name => PortName;

		public bool IsSelected
		{
			get
			{
				return selected;
			}
			set
			{
				selected = value;
			}
		}

		public override LowLevelTerminalEndpointIcon Icon => LowLevelTerminalEndpointIcon.SerialPort;

		/// <summary>
		/// A new provider is created on each access, and the panel model itself is only built when
		/// the provider calls CreateSettingsPanel.
		/// </summary>
		public override ISettingsPanelProvider SettingsPanel => new SettingsPanelProvider(CreateSettingsPanel);

		public SerialEndpoint(EndpointContext context, string portName, VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings portSettings)
			: base(context)
		{
			PortName = portName;
			PortSettings = portSettings;
		}

		public override bool IsSameEndpoint(ITerminalEndpoint a)
		{
			SerialEndpoint obj = a as SerialEndpoint;
			// Two serial endpoints match when their port names are equal ignoring case, so "COM3"
			// and "com3" are the same endpoint.
			return obj != null && String.Equals(obj.PortName, PortName, StringComparison.OrdinalIgnoreCase);
		}

		public override void UpdateDetails(bool b, COMPortInfo a)
		{
			// b false clears both detail lines; a is only read when b is true.
			if (!b)
			{
				Detail1 = null;
				Detail2 = null;
				return;
			}
			// The port description is shown in parentheses after the name.
			Detail1 = " (" + a.Description + ")";
			if (a.InstanceID != null)
			{
				string text = UsbInstanceId.GetSerialNumber(a.InstanceID);
				// Detail2 is set only when a serial number is extracted from the instance ID;
				// otherwise it keeps its previous value.
				if (!String.IsNullOrEmpty(text))
				{
					Detail2 = "USB S/N: " + text;
				}
			}
		}

		private SettingsPanelModel CreateSettingsPanel()
		{
			return new SerialPortSettingsPanelModel(PortName, PortSettings);
		}
	}
	private partial class TcpEndpoint : EndpointBase
	{
		public TcpEndpoint(VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Tcp b, EndpointContext a)
			: base(a)
		{
			tcpSettings = b;
		}

		/// <summary>
		/// The TCP settings' text form doubles as the endpoint name.
		/// </summary>
		public override string Name => tcpSettings.ToString();

		public override LowLevelTerminalEndpointIcon Icon => LowLevelTerminalEndpointIcon.Network;

		public override ISettingsPanelProvider SettingsPanel => SettingsPanelProvider.ForTcp(tcpSettings, Context);
	}
}
