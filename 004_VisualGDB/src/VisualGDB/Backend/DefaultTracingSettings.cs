/*
 * Pairs tracing settings with the conditions that decide whether they apply to a given device and
 * set of found symbols.
 */
using MeldeTia;
using MeldeTia.Tools;
using System.Collections.Generic;

namespace VisualGDB.Backend
{
	public class DefaultTracingSettings
	{
		public string[] RequiredSymbols;
		public SerializableRegex DeviceNameRegex;
		public VisualGDB.Backend.Subsystems.Debugging.EmbeddedSoftwareTracingSettings Settings;

		/// <summary>
		/// The regex rejects only when both it and the device ID are present. Then every required
		/// symbol must be found, so a null set fails as soon as any symbol is required.
		/// </summary>
		public bool IsMatch (HashSet<string> foundSymbolNames, string mcuID)
		{
			if (DeviceNameRegex != null && mcuID != null && !DeviceNameRegex.IsMatch (mcuID))
				return false;
			foreach (var s in RequiredSymbols.EnsureNotNull ())
				if (foundSymbolNames?.Contains (s) != true)
					return false;
			return true;
		}
	}
}
