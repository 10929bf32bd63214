/// <summary>
/// The header discovery of an embedded project whose code model is read from its build (the
/// Arduino, ESP-IDF and Mbed projects each make one for themselves when they are created).
/// </summary>
internal class ArduinoHeaderDiscovery
{
	readonly BuildSystemBase project;

	public ArduinoHeaderDiscovery(BuildSystemBase project)
	{
		this.project = project;
	}
}
