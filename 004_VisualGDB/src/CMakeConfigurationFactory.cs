using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;

/// <summary>
/// The CMake toolchain files that the program writes for a project's toolchain (the file that
/// CMAKE_TOOLCHAIN_FILE names): the system CMake builds for, the toolchain's compilers and
/// archiver, its sysroot and flags and, for a project with unit tests, the test framework's
/// include directories and macros.
/// </summary>
internal static partial class CMakeConfigurationFactory
{
	/// <summary>
	/// The toolchain file kept with the project: one a configuration where the IDE keeps the
	/// CMake state of each configuration (perConfiguration), else one for all of them.
	/// </summary>
	public static string GetToolchainFileName(string configurationName, bool perConfiguration)
	{
		if (!perConfiguration || string.IsNullOrEmpty(configurationName))
			return "toolchain.cmake";
		return "toolchain-" + MakeFileNamePart(configurationName) + ".cmake";
	}

	/// <summary>
	/// The toolchain file generated for a configuration, relative to the project's local root; a
	/// project configured in a second stage gets its own, so the two do not overwrite each other.
	/// </summary>
	public static string GetLocalCMakeCustomToolchainFileName(string configurationName, bool secondStage)
	{
		string name = "toolchain";
		if (!string.IsNullOrEmpty(configurationName))
			name += "-" + MakeFileNamePart(configurationName);
		if (secondStage)
			name += "-stage2";
		return name + ".cmake";
	}

	static string MakeFileNamePart(string text)
	{
		var sb = new StringBuilder();
		foreach (char c in text)
			sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_');
		return sb.ToString();
	}

	/// <summary>
	/// Writes the toolchain file of a CMake project's configuration; with skipTestFramework the
	/// test framework is left out of it.
	/// </summary>
	public static void WriteToolchainFile(string path, ManagedToolchain toolchain, ToolchainType toolchainType, TransportType transport, string systemName, bool skipTestFramework, TestFrameworkSettings testFramework)
	{
		WriteCMakeToolchainFile(path, toolchain, toolchainType, transport, systemName, false, skipTestFramework ? null : testFramework);
	}

	/// <summary>
	/// Writes the toolchain file (only when its text changes, so CMake does not configure again
	/// for nothing). With relativePaths, the tools and the sysroot are given under
	/// ${TOOLCHAIN_ROOT}, which the configure command sets to where the toolchain is on that
	/// machine. Without a system name, an embedded toolchain builds for "Generic" (and CMake's
	/// test programs are not linked, having no startup code) and any other for its host.
	/// </summary>
	public static void WriteCMakeToolchainFile(string path, ManagedToolchain toolchain, ToolchainType toolchainType, TransportType transport, string systemName, bool relativePaths, TestFrameworkSettings testFramework)
	{
		ToolchainInfo info = toolchain.Evaluate(null, default(EvaluationContext2));
		string root = ToCMakePath(info.ToolchainDirectory ?? toolchain.Location, transport);

		string MakePath(string file)
		{
			file = ToCMakePath(file, transport);
			if (relativePaths && root != null && file != null && file.StartsWith(root + "/", System.StringComparison.InvariantCultureIgnoreCase))
				return "${TOOLCHAIN_ROOT}" + file.Substring(root.Length);
			return file;
		}

		var sb = new StringBuilder();
		sb.AppendLine("# The toolchain of this project: " + toolchain.Name);
		if (string.IsNullOrEmpty(systemName) && toolchainType == ToolchainType.Embedded)
			systemName = "Generic";
		if (!string.IsNullOrEmpty(systemName))
			sb.AppendLine("set(CMAKE_SYSTEM_NAME " + systemName + ")");
		if (relativePaths && root != null)
			sb.AppendLine("if(NOT DEFINED TOOLCHAIN_ROOT)").AppendLine("\tset(TOOLCHAIN_ROOT " + Quote(root) + ")").AppendLine("endif()");

		string gcc = info.GetToolPath(KnownToolchainTool.GCC, false);
		string gxx = info.GetToolPath(KnownToolchainTool.GXX, false);
		string ar = info.GetToolPath(KnownToolchainTool.AR, false);
		if (gcc != null)
		{
			sb.AppendLine("set(CMAKE_C_COMPILER " + Quote(MakePath(gcc)) + ")");
			sb.AppendLine("set(CMAKE_ASM_COMPILER " + Quote(MakePath(gcc)) + ")");
		}
		if (gxx != null)
			sb.AppendLine("set(CMAKE_CXX_COMPILER " + Quote(MakePath(gxx)) + ")");
		if (ar != null)
			sb.AppendLine("set(CMAKE_AR " + Quote(MakePath(ar)) + ")");
		if (toolchainType == ToolchainType.Embedded)
			sb.AppendLine("set(CMAKE_TRY_COMPILE_TARGET_TYPE STATIC_LIBRARY)");

		if (info.SysrootConfig.SysrootPath != null && root != null)
		{
			sb.AppendLine("set(CMAKE_SYSROOT " + Quote(MakePath(root + "/" + info.SysrootConfig.SysrootPath.Replace('\\', '/'))) + ")");
			sb.AppendLine("set(CMAKE_FIND_ROOT_PATH_MODE_PROGRAM NEVER)");
			sb.AppendLine("set(CMAKE_FIND_ROOT_PATH_MODE_LIBRARY ONLY)");
			sb.AppendLine("set(CMAKE_FIND_ROOT_PATH_MODE_INCLUDE ONLY)");
		}

		string flags = info.SysrootConfig.GetCMakeArguments();
		if (flags != null)
			foreach (string language in new[] { "C", "CXX", "ASM" })
				sb.AppendLine("set(CMAKE_" + language + "_FLAGS_INIT " + Quote(flags) + ")");

		if (testFramework != null)
		{
			var variables = new Dictionary<string, string>();
			foreach (string dir in testFramework.GetIncludeDirs(variables))
				sb.AppendLine("include_directories(" + Quote(ToCMakePath(dir, transport)) + ")");
			foreach (string macro in testFramework.GetPreprocessorMacros(variables))
				sb.AppendLine("add_definitions(" + Quote("-D" + macro) + ")");
		}

		string text = sb.ToString();
		if (File.Exists(path) && File.ReadAllText(path) == text)
			return;
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
		File.WriteAllText(path, text);
	}

	/// <summary>
	/// CMake takes forward slashes; under the Windows Subsystem for Linux a Windows drive is
	/// under /mnt (C:\x becomes /mnt/c/x).
	/// </summary>
	static string ToCMakePath(string path, TransportType transport)
	{
		if (path == null)
			return null;
		path = path.Replace('\\', '/').TrimEnd('/');
		if (transport == TransportType.LinuxSubsystem && path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
			path = "/mnt/" + char.ToLowerInvariant(path[0]) + path.Substring(2);
		return path;
	}

	static string Quote(string text) => "\"" + text.Replace("\"", "\\\"") + "\"";
}
