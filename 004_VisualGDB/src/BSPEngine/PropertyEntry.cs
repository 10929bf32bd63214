using System;
using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// One configurable property. Its value is a string; GNUPrefix is put before the value when it
	/// is passed to GNU tools as a command-line flag. The kinds of entries are named to the XML
	/// serializer, so a package definition that holds properties (BSP.xml, EFP.xml) loads as is.
	/// </summary>
	[System.Xml.Serialization.XmlInclude(typeof(PropertyEntry.String)), System.Xml.Serialization.XmlInclude(typeof(PropertyEntry.Integral)), System.Xml.Serialization.XmlInclude(typeof(PropertyEntry.Boolean)), System.Xml.Serialization.XmlInclude(typeof(PropertyEntry.Enumerated))]
	public abstract class PropertyEntry
	{
		/// <summary>
		/// The kinds of entries, for the XML serializer to read lists that hold them.
		/// </summary>
		public static readonly Type[] EntryTypes = { typeof(String), typeof(Integral), typeof(Boolean), typeof(Enumerated) };

		public string Name;
		public string UniqueID;
		public string Description;
		public string GNUPrefix;

		/// <summary>
		/// The value the property has until the user changes it; null when there is none.
		/// </summary>
		public abstract string GetDefaultValue();

		/// <summary>
		/// The texts a search in a property list looks through: name, ID and description.
		/// </summary>
		public List<string> GetSearchableFields()
		{
			var result = new List<string>();
			foreach (var field in new[] { Name, UniqueID, Description })
				if (field != null)
					result.Add(field);
			return result;
		}

		public override string ToString() => Name;

		public class String : PropertyEntry
		{
			public string DefaultValue;

			public override string GetDefaultValue() => DefaultValue;
		}

		public class Integral : PropertyEntry
		{
			public int DefaultValue;
			public int MinValue;
			public int MaxValue = int.MaxValue;
			public int Increment = 1;

			public override string GetDefaultValue() => DefaultValue.ToString();
		}

		/// <summary>
		/// A check box. ValueForTrue/ValueForFalse are the strings stored for each state; when
		/// neither is given the state is stored as "True"/"False".
		/// </summary>
		public class Boolean : PropertyEntry
		{
			public bool DefaultValue;
			public string ValueForTrue;
			public string ValueForFalse;

			public override string GetDefaultValue()
			{
				if (ValueForTrue == null && ValueForFalse == null)
					return DefaultValue.ToString();
				return (DefaultValue ? ValueForTrue : ValueForFalse) ?? "";
			}
		}

		/// <summary>
		/// A choice among suggestions; with AllowFreeEntry any other text may be typed in.
		/// </summary>
		public class Enumerated : PropertyEntry
		{
			public Suggestion[] SuggestionList;
			public int DefaultEntryIndex;
			public bool AllowFreeEntry;

			public override string GetDefaultValue()
			{
				if (SuggestionList == null || DefaultEntryIndex < 0 || DefaultEntryIndex >= SuggestionList.Length)
					return null;
				return SuggestionList[DefaultEntryIndex].InternalValue;
			}

			public class Suggestion
			{
				public string InternalValue;
				public string UserFriendlyName;

				public override string ToString() => UserFriendlyName ?? InternalValue;
			}
		}
	}
}
