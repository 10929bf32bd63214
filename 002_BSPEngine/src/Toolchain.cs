namespace BSPEngine
{
	/// <summary>
	/// A toolchain's definition as stored in toolchain.xml in its directory: what it targets, which
	/// compiler family it is, where its programs are (relative to the toolchain's directory) and
	/// how its paths and arguments are spelled. In a list of known toolchains it also tells where
	/// the toolchain may be installed (<see cref="ToolchainLoader"/>).
	/// </summary>
	public class Toolchain : ToolchainLoader
	{
		public ToolchainType ToolchainType;
		public ToolchainSubtype Subtype;

		/// <summary>
		/// The GNU target triplet, e.g. "arm-none-eabi"; CompatibleTargetID names a second target
		/// whose packages also fit.
		/// </summary>
		public string GNUTargetID;
		public string CompatibleTargetID;

		/// <summary>
		/// What stands before the names of the toolchain's programs, e.g. "arm-none-eabi-" (empty for
		/// a native toolchain).
		/// </summary>
		public string Prefix;

		/// <summary>
		/// The directory of the programs, relative to the toolchain's directory ("bin").
		/// </summary>
		public string BinaryDirectory = "bin";

		public string GCCVersion;
		public string GDBVersion;

		/// <summary>
		/// Program file names (in BinaryDirectory) that replace the usual prefix + name.
		/// </summary>
		public string GCCExecutable;
		public string GXXExecutable;
		public string GDBExecutable;
		public string LDExecutable;

		/// <summary>
		/// make and ninja: a path relative to BinaryDirectory (make) or to the toolchain (ninja), a
		/// full path, or a value that starts with a $(macro).
		/// </summary>
		public string Make;
		public string Ninja;

		/// <summary>
		/// NAME=value lines added to the environment of the toolchain's programs; $(ToolchainDir)
		/// stands for the toolchain's directory.
		/// </summary>
		public string[] ExtraEnvironment;

		public ArgumentEscapingMode ArgumentEscapingMode;
		public EmbeddedToolchainPathStyle PathStyle;

		public bool IsCygwinBased;
		public string RelativeCygwinRoot;

		public string RelativeSysrootPath;
		public bool RequiresExplicitSysrootSpecification;

		/// <summary>
		/// Flags that every compiler and linker invocation of the toolchain gets (include and
		/// library directories may start with $(ToolchainDir)).
		/// </summary>
		public ToolFlags CompilationFlags;

		/// <summary>
		/// The toolchain's own settings; where a configuration overrides the toolchain, their
		/// defaults are merged under the project's MCU properties.
		/// </summary>
		public PropertyList ConfigurableProperties;

		/// <summary>
		/// Raised by the vendor when the layout of the toolchain's directory changes.
		/// </summary>
		public int TargetSpecificLayoutVersion;

		public Toolchain ShallowClone()
		{
			return (Toolchain)MemberwiseClone();
		}

		public override string ToString() => ToolchainName ?? ToolchainID;
	}
}
