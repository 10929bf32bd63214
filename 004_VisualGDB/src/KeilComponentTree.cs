using System.Collections.Generic;

/// <summary>
/// The components of a Keil (CMSIS pack) project as its pack conditions see them.
/// </summary>
public class KeilComponentTree
{
	/// <summary>
	/// The configuration that the conditions of a pack are evaluated against: the macros of the
	/// selected device (Dname, Dvendor, Dcore, Dfpu, ...).
	/// </summary>
	public class ComponentConfiguration
	{
		public readonly Dictionary<string, string> MCUMacros = new Dictionary<string, string>();

		/// <summary>
		/// The value of a device macro; null when the device does not define it.
		/// </summary>
		public string GetMCUMacro(string name)
		{
			string value;
			return MCUMacros.TryGetValue(name, out value) ? value : null;
		}
	}
}
