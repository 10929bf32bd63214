using System;
using BSPEngine;

/// <summary>
/// Finds what a debug session of a configured debug method runs against.
/// </summary>
public static class DebugSessionLookup
{
	/// <summary>
	/// The IDs of the devices the session targets: the device of the project, or none when the
	/// stub may probe the device itself (allowProbing); with neither the session cannot start.
	/// </summary>
	public static string[] ResolveDevices(ConfiguredDebugMethod method, LoadedBSP.ConfiguredMCU mcu, bool allowProbing)
	{
		string id = mcu?.ExpandedMCU?.ID;
		if (id != null)
			return new[] { id };
		if (allowProbing)
			return new string[0];
		throw new Exception("No device is selected for " + (method?.Method?.UserFriendlyName ?? method?.Method?.ID));
	}
}
