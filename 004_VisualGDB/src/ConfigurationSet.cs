/// <summary>
/// The build configurations that a project without an MSBuild configuration list (Arduino, WICED,
/// ESP-IDF, mbed) offers at run time.
/// </summary>
public interface ConfigurationSet
{
	DeviceInfo[] Configurations { get; }
}
