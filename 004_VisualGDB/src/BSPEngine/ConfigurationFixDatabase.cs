namespace BSPEngine
{
	/// <summary>
	/// A BSP's table of automatic fixes (AutoFixes.xml in the BSP's folder): which framework, and
	/// which configuration of it, provides a source file, an include folder or a symbol, so that a
	/// build that misses one of them can offer to reference the framework and set its values.
	/// Indexes into Frameworks and ConfigurationTable are one-based; 0 means none.
	/// </summary>
	public class ConfigurationFixDatabase
	{
		public ObjectEntry[] SourceFiles;
		public ObjectEntry[] IncludeDirectories;
		/// <summary>
		/// Symbols, each pointing at the source file (PrimaryObjectIndex into SourceFiles) that
		/// defines it.
		/// </summary>
		public SecondaryObjectEntry[] Symbols;
		public FrameworkReference[] Frameworks;
		public ConfigurationFragment[] ConfigurationTable;
		/// <summary>
		/// Settings of configuration files (such as a HAL's conf header) that enable a symbol.
		/// </summary>
		public ConfigurationFileEntry[] ConfigurationFileEntries;

		/// <summary>
		/// A file or folder (under the $$SYS:BSP_ROOT$$ placeholder) and the framework and
		/// configuration that bring it into a project.
		/// </summary>
		public class ObjectEntry
		{
			public string ObjectName;
			public int OneBasedFrameworkIndex;
			public int OneBasedConfigurationFragmentIndex;
		}

		public class SecondaryObjectEntry
		{
			public string ObjectName;
			public int PrimaryObjectIndex;
		}

		public class FrameworkReference
		{
			public string ID;
			/// <summary>
			/// Values that the framework needs at least, set only where the project has none.
			/// </summary>
			public SysVarEntry[] MinimalConfiguration;
		}

		/// <summary>
		/// The framework values that a file or symbol needs.
		/// </summary>
		public struct ConfigurationFragment
		{
			public SysVarEntry[] RequestedConfiguration;
		}

		/// <summary>
		/// One setting (Name = Value) of the generated configuration file File, and the symbols it
		/// enables.
		/// </summary>
		public class ConfigurationFileEntry
		{
			public string File;
			public string Name;
			public string Value;
			public string[] ProvidedSymbols;
		}
	}
}
