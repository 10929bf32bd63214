namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	/// <summary>
	/// The package index sources of the Arduino board support (ArduinoPackageSources.xml).
	/// </summary>
	public class ArduinoPackageSources
	{
	}
}
