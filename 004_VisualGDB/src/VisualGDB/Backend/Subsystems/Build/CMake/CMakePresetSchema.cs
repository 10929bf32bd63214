using System.Xml.Serialization;
using VisualGDB.CMakeClient;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// What the CMake reference data (CMakeData.xml) says about preset files: the format version
	/// and the CMake version that new preset files declare, and the cache variables that the
	/// preset editor shows as fields of their own.
	/// </summary>
	public class CMakePresetSchema
	{
		public int DefaultFormatVersion;
		public string DefaultCMakeVersion;
		public PresetEntry[] SpecialCacheVariables;

		public enum SpecialEntryRole
		{
			None,
			CacheVariableList,
		}

		/// <summary>
		/// One field of a preset: Key is its name in the preset file, Name the text shown for it.
		/// </summary>
		[XmlInclude(typeof(String)), XmlInclude(typeof(Int)), XmlInclude(typeof(Boolean)), XmlInclude(typeof(Dictionary)), XmlInclude(typeof(PresetReference))]
		public abstract class PresetEntry
		{
			public string Key;
			public string Name;
			public bool IsMandatory;

			public class String : PresetEntry
			{
				/// <summary>
				/// Values offered for the field; null for a free-form string.
				/// </summary>
				public string[] Suggestions;
			}

			public class Int : PresetEntry
			{
			}

			public class Boolean : PresetEntry
			{
			}

			public class Dictionary : PresetEntry
			{
				public SpecialEntryRole Role;
			}

			/// <summary>
			/// A field that names another preset of the given kind.
			/// </summary>
			public class PresetReference : PresetEntry
			{
				public CMakePresetKind Kind;
			}
		}
	}
}
