using System.Collections.Generic;

/// <summary>
/// The processes that can be attached to on a target (the Android device's, AndroidLauncher's
/// DeviceProcessProvider), as ProcessPickerForm lists them; read anew on each call.
/// </summary>
internal interface IProcessSource
{
	IEnumerable<ProcessEntry> GetProcesses();
}
