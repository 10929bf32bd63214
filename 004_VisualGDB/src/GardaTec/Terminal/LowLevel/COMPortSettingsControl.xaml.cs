/*
 * Lets the user edit serial-port settings. It registers four styled properties: suggested baud
 * rates, a maximum-speed text, baud-selector visibility and the settings object. It also exposes
 * fixed option lists for data bits, parity, stop bits and handshake. Text changes in combo boxes
 * and selection changes in list boxes are forwarded as one SettingsChanged event.
 */
using System.Collections;
using System.Collections.Generic;
using Dravidor;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;
using System.IO.Ports;
using static VisualTTY.DeviceTerminal.DeviceTerminalSettings.ConnectionSettings.Serial;

namespace GardaTec.Terminal.LowLevel
{
	/// <summary>
	/// Interaction logic for COMPortSettingsControl.xaml
	/// </summary>
	public partial class COMPortSettingsControl : UserControl
	{
		public static readonly StyledProperty<IEnumerable<int>> SuggestedBaudRatesProperty = PortablePropertyFactory<IEnumerable<int>>.Register<COMPortSettingsControl>("SuggestedBaudRates");
		public static readonly StyledProperty<string> MaximumSpeedProperty = PortablePropertyFactory<string>.Register<COMPortSettingsControl>("MaximumSpeed");
		/// <summary>
		/// Only this property gets an explicit default, true, so the baud-rate selector is shown
		/// unless a caller turns it off.
		/// </summary>
		public static readonly StyledProperty<bool> ShowBaudRateSelectorProperty = PortablePropertyFactory<bool>.Register<COMPortSettingsControl>("ShowBaudRateSelector", true);
		public static readonly StyledProperty<AdvancedSerialPortSettings> SettingsProperty = PortablePropertyFactory<AdvancedSerialPortSettings>.Register<COMPortSettingsControl>("Settings");
		/// <summary>
		/// Each read builds a new array, so changes a caller makes to the returned array are never
		/// seen by later reads.
		/// </summary>
		public int[] SupportedDataBits => new[] { 5, 6, 7, 8 };

		public Parity[] SupportedParities => new[] { Parity.None, Parity.Odd, Parity.Even, Parity.Mark, Parity.Space };
		public StopBits[] SupportedStopBits => new[] { StopBits.None, StopBits.One, StopBits.OnePointFive, StopBits.Two };
		public Handshake[] SupportedFlowControls => new[] { Handshake.None, Handshake.RequestToSend, Handshake.XOnXOff, Handshake.RequestToSendXOnXOff };

		/// <summary>
		/// The getter and setter go through the registered property rather than a field, so values
		/// set through styling or binding are what callers read back.
		/// </summary>
		public IEnumerable<int> SuggestedBaudRates { get { return SuggestedBaudRatesProperty.GetValue(this); } set { SuggestedBaudRatesProperty.SetValue(this, value); } }

		public COMPortSettingsControl()
		{
			// Loads the control's XAML; the named child controls exist only after this call.
			InitializeComponent();
		}

		public string MaximumSpeed { get { return MaximumSpeedProperty.GetValue(this); } set { MaximumSpeedProperty.SetValue(this, value); } }
		public bool ShowBaudRateSelector { get { return ShowBaudRateSelectorProperty.GetValue(this); } set { ShowBaudRateSelectorProperty.SetValue(this, value); } }
		public AdvancedSerialPortSettings Settings { get { return SettingsProperty.GetValue(this); } set { SettingsProperty.SetValue(this, value); } }

		/// <summary>
		/// Subscribers receive the child control that changed as sender, not this control, together
		/// with that control's original event arguments.
		/// </summary>
		public event System.EventHandler SettingsChanged;
		private void ComboBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			SettingsChanged?.Invoke(sender, e);
		}

		private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			SettingsChanged?.Invoke(sender, e);
		}
	}
}
