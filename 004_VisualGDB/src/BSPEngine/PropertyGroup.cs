using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// A named group of properties; its UniqueID prefixes the IDs of its properties.
	/// </summary>
	public class PropertyGroup
	{
		public string Name;
		public string UniqueID;
		public bool CollapsedByDefault;
		public List<PropertyEntry> Properties = new List<PropertyEntry>();

		public override string ToString() => Name;
	}
}
