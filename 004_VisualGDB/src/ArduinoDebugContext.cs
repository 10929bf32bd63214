/*
 * Supplies fixed name and hint text for an external programming option, which sends port choice
 * elsewhere.
 */
using BSPEngine;

internal class ArduinoDebugContext : IExternallyProgrammableProjectDebugContext, IAdvancedProjectDebugContext
{
	public string ExternalProgrammingOptionName
	{
		get
		{
			return "Arduino tools";
		}
	}

	public string ExternalProgrammingOptionHint
	{
		get
		{
			return "Use the Arduino Project page to specify the programming COM port";
		}
	}
}
