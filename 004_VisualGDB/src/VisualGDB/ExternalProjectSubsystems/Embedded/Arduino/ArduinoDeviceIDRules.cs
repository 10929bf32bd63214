namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	/// <summary>
	/// How the Arduino board properties name the values that identify a device (its memory sizes
	/// and the like).
	/// </summary>
	public class ArduinoDeviceIDRules
	{
		public ArduinoVariableNames VariableNames;
	}
}
