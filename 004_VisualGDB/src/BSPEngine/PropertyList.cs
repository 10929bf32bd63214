using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// Configurable properties of a framework, device, toolchain or debug method, in groups. A
	/// property's full ID is its group's UniqueID followed by its own UniqueID.
	/// </summary>
	public class PropertyList
	{
		public List<PropertyGroup> PropertyGroups = new List<PropertyGroup>();

		/// <summary>
		/// The default value of every property that has one, by full ID.
		/// </summary>
		public Dictionary<string, string> GetDefaultPropertyValues()
		{
			var result = new Dictionary<string, string>();
			foreach (var group in PropertyGroups ?? new List<PropertyGroup>())
				foreach (var entry in group.Properties ?? new List<PropertyEntry>())
				{
					string value = entry.GetDefaultValue();
					if (value != null)
						result[group.UniqueID + entry.UniqueID] = value;
				}
			return result;
		}

		/// <summary>
		/// Looks a property up by its full ID; null when no group holds it.
		/// </summary>
		public PropertyEntry FindPropertyEntryByUniqueID(string uniqueID)
		{
			foreach (var group in PropertyGroups ?? new List<PropertyGroup>())
				foreach (var entry in group.Properties ?? new List<PropertyEntry>())
					if (group.UniqueID + entry.UniqueID == uniqueID)
						return entry;
			return null;
		}

		/// <summary>
		/// Appends the groups of another list (nothing for null).
		/// </summary>
		public void Import(PropertyList other)
		{
			if (other?.PropertyGroups == null)
				return;
			if (PropertyGroups == null)
				PropertyGroups = new List<PropertyGroup>();
			PropertyGroups.AddRange(other.PropertyGroups);
		}
	}
}
