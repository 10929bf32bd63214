using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// The frameworks a project references, by ID, with the values of their configurable properties.
	/// </summary>
	public class ConfiguredFrameworkSet
	{
		public string[] IDs;
		public PropertyDictionary Config;
	}
}
