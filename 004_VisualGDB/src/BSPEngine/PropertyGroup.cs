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

		public PropertyGroup()
		{
		}

		/// <summary>
		/// A group with the same name, ID and collapsed state as the original, without its
		/// properties.
		/// </summary>
		public PropertyGroup(PropertyGroup original)
		{
			Name = original.Name;
			UniqueID = original.UniqueID;
			CollapsedByDefault = original.CollapsedByDefault;
		}

		public override string ToString() => Name;
	}
}
