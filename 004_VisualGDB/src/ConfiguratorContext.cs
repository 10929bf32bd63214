using BSPEngine;

/// <summary>
/// What a tracing driver's configurator knows of the project: its device (null when the project
/// names none).
/// </summary>
public class ConfiguratorContext
{
	public readonly LoadedBSP.LoadedMCU MCU;

	public ConfiguratorContext(LoadedBSP.LoadedMCU mcu)
	{
		MCU = mcu;
	}
}
