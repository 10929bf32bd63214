using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// Which shared libraries of a remote program get their symbols loaded by GDB.
	/// </summary>
	public class SharedLibrarySymbolSettings
	{
		public class KnownLibrary
		{
			[XmlAttribute]
			public string Name;
			[XmlAttribute]
			public bool LoadSymbols;
		}

		/// <summary>
		/// When set, GDB loads the symbols of every library and the lists below are not consulted.
		/// </summary>
		public bool LoadAllSymbols = true;
		public KnownLibrary[] KnownLibraries;
		public bool LoadSymbolsForUnknownLibraries = true;
	}
}
