using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CppProjectEngine.Reconstructed;
using BSPEngine;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Toolchains
{
	/// <summary>
	/// A toolchain described by the paths of its programs (the contents of CustomToolchain.xml):
	/// each tool is a full path, a name found through PATH on the build machine, or a path that
	/// starts with $(ToolchainDir). UnixSystem says whether the programs run on a Unix machine
	/// (remote or local) rather than on Windows.
	/// </summary>
	public class ToolchainDefinition
	{
		public const string DefaultGccToolchainID = "com.dravidor.toolchain.default-gcc";
		public const string DefaultLlvmToolchainID = "com.dravidor.toolchain.default-llvm";

		public string UniqueID;
		public string Name;
		/// <summary>
		/// The toolchain's directory ($(ToolchainDir)); null for tools found through PATH.
		/// </summary>
		public string Location;

		public string GCC;
		public string GXX;
		public string GDB;
		public string AR;
		public string OBJCOPY;
		public string Make;
		public string Ninja;
		public string CMake;

		/// <summary>
		/// Directories that go before PATH when the tools run.
		/// </summary>
		public string[] AdditionalPathDirectories;

		/// <summary>
		/// The packages that a Linux machine needs for these tools.
		/// </summary>
		public TestableLinuxPackage[] RequiredLinuxPackages;
		/// <summary>
		/// NAME=value lines added to the tools' environment.
		/// </summary>
		public string[] ExtraEnvironment;
		/// <summary>
		/// A script that the shell sources before running a tool (Unix toolchains only).
		/// </summary>
		public string EnvironmentSetupFile;

		public bool UnixSystem;
		public bool IsCygwin;
		public CygwinShellMode ShellMode;
		public ArgumentEscapingMode ArgumentEscapingMode;
		public SourceDirMapping SourceDirMapping;
		/// <summary>
		/// GDB is stopped with Ctrl+Break instead of Ctrl+C (Cygwin-based toolchains).
		/// </summary>
		public bool RequireCtrlBreak;

		/// <summary>
		/// The toolchain of a BSP that this definition was made from, if any.
		/// </summary>
		[XmlIgnore]
		public LoadedToolchain BSPToolchainObject;

		public ToolchainDefinition()
		{
		}

		public ToolchainDefinition(bool unixSystem)
		{
			UnixSystem = unixSystem;
		}

		/// <summary>
		/// The toolchain's make run with the given target ("" builds the default one) in the build
		/// directory; $(ToolchainMake) and $(BuildDir) are expanded when the command runs.
		/// </summary>
		public ZalmeZa.Commands.CommandLineAction GenerateMakeCommand(string target)
		{
			return new ZalmeZa.Commands.CommandLineAction { Command = "$(ToolchainMake)", Arguments = target, WorkingDirectory = "$(BuildDir)" };
		}

		/// <summary>
		/// One of the toolchains that use the build machine's own gcc or clang through PATH.
		/// </summary>
		public bool IsDefaultToolchain()
		{
			return UniqueID == DefaultGccToolchainID || UniqueID == DefaultLlvmToolchainID;
		}

		public override string ToString() => Name ?? UniqueID;

		/// <summary>
		/// A copy that can be edited without touching this definition (the arrays and the source
		/// mapping are copied too); it keeps the BSP toolchain it was made from.
		/// </summary>
		public ToolchainDefinition Clone()
		{
			var copy = BSPEngine.XmlTools.LoadObjectFromString<ToolchainDefinition>(BSPEngine.XmlTools.SaveObjectToString(this));
			copy.BSPToolchainObject = BSPToolchainObject;
			return copy;
		}

		/// <summary>
		/// A tool path as a makefile names it: forward slashes, and a path inside the toolchain's
		/// directory given as $(TOOLCHAIN_ROOT)/..., which the toolchain's environment sets (for
		/// C:\Toolchains\arm with the tool C:\Toolchains\arm\bin\gcc.exe:
		/// $(TOOLCHAIN_ROOT)/bin/gcc.exe). escapeSpaces puts a backslash before each space for make.
		/// </summary>
		public string FixSlashesAndSubstituteRoot(string path, bool escapeSpaces)
		{
			if (path == null)
				return null;
			path = path.Replace('\\', '/');
			string root = Location?.Replace('\\', '/').TrimEnd('/');
			if (!string.IsNullOrEmpty(root) && path.StartsWith(root + "/", System.StringComparison.InvariantCultureIgnoreCase))
				path = "$(TOOLCHAIN_ROOT)" + path.Substring(root.Length);
			if (escapeSpaces)
				path = path.Replace(" ", "\\ ");
			return path;
		}

		/// <summary>
		/// The include directories that the toolchain reported (specs.RawIncludeDirs, in the form its
		/// gcc prints them), as directories of this computer: an absolute one through the
		/// toolchain's source directory mapping (e.g. a MinGW or Cygwin "/usr/include"), a
		/// relative one under projectDir (kept relative without one). A directory that cannot be
		/// mapped is kept as it was reported.
		/// </summary>
		public static List<string> MapDetectedIncludeDirs(SourceDirMapping mapping, RawGCCSpecs specs, string projectDir, BuildEnvironment env)
		{
			var result = new List<string>();
			if (specs?.RawIncludeDirs == null)
				return result;
			foreach (var dir in specs.RawIncludeDirs)
			{
				if (string.IsNullOrEmpty(dir))
					continue;
				string mapped;
				if (dir.StartsWith("/") || Path.IsPathRooted(dir))
					mapped = mapping?.GDBSourcePathToLocalSourcePath(dir, env, false, false) ?? dir;
				else if (projectDir != null)
					mapped = Path.GetFullPath(Path.Combine(projectDir, dir.Replace('/', Path.DirectorySeparatorChar)));
				else
					mapped = dir;
				if (!result.Contains(mapped))
					result.Add(mapped);
			}
			return result;
		}
	}
}
