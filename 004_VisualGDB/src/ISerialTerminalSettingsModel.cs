using VisualTTY.DeviceTerminal;

/// <summary>
/// The serial port settings as the terminal's settings controls edit them: the baud rate as typed
/// (applied by CommitBaudRate only when it is a number) and a copy of the other settings that
/// is applied when editing ends.
/// </summary>
public interface ISerialTerminalSettingsModel
{
	string UncommittedBaudRate { get; set; }
	DeviceTerminalSettings.ConnectionSettings.Serial.AdvancedSerialPortSettings MutableSettings { get; }
	int[] SuggestedBaudRates { get; }
	void CommitBaudRate();
}
