using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;

/// <summary>
/// Keeps the generated build files of board support packages (their CMake rules) in step with
/// their definitions. The rules of a BSP are the BSP.cmake in its folder (its root, BSP_ROOT, is
/// found through FindBSP.cmake), with BSP.cmake.ver beside it naming the generator version.
/// </summary>
internal static class BspFileProcessor
{
	public const string RulesFileName = "BSP.cmake";

	/// <summary>
	/// Tells whether the BSP in the directory has CMake rules of the current version (rulesFile:
	/// another name than BSP.cmake).
	/// </summary>
	public static bool f(string directory, string rulesFile)
	{
		return FrameworkFileChecks.HasRules(directory, rulesFile ?? RulesFileName);
	}

	/// <summary>
	/// Writes the CMake rules for the BSP (or, without one, for the BSP at path); with force, also
	/// where they exist already. For the device in BSP_MCU, the rules set BSP_MCU_FAMILY and add
	/// the device's and its family's sources, include directories, defines, flags, libraries and
	/// linker script to the BSP_ lists; the frameworks the BSP holds follow, as in a framework
	/// package's rules.
	/// </summary>
	public static void UpdateBspFiles(BoardSupportPackage bsp, string path, bool force)
	{
		if (!force && File.Exists(Path.Combine(path, RulesFileName)))
			return;
		if (bsp == null)
			bsp = LoadedBSP.LoadBSPObject(path);

		var conditions = new Dictionary<string, Condition>(StringComparer.InvariantCultureIgnoreCase);
		foreach (var fc in bsp.FileConditions ?? new FileCondition[0])
			if (fc.FilePath != null && fc.ConditionToInclude != null)
				conditions[fc.FilePath] = fc.ConditionToInclude;

		var writer = new IndentedStringWriter();
		FrameworkFileChecks.WriteHeader(writer, bsp.PackageID + " " + bsp.PackageVersion);
		foreach (var mcu in bsp.SupportedMCUs ?? new MCU[0])
		{
			writer.WriteLine("if(\"${BSP_MCU}\" STREQUAL " + FrameworkFileChecks.Quote(mcu.ID) + ")");
			writer.Indent();
			if (mcu.FamilyID != null)
				writer.WriteLine("set(BSP_MCU_FAMILY " + FrameworkFileChecks.Quote(mcu.FamilyID) + ")");
			WriteSystemVariables(writer, mcu.AdditionalSystemVars);
			FrameworkFileChecks.WriteFileList(writer, "BSP_SOURCES", (mcu.AdditionalSourceFiles ?? new string[0]).Concat(mcu.AdditionalHeaderFiles ?? new string[0]), conditions);
			WriteFlags(writer, mcu.CompilationFlags);
			writer.Unindent();
			writer.WriteLine("endif()");
		}
		foreach (var family in bsp.MCUFamilies ?? new MCUFamily[0])
		{
			writer.WriteLine("if(\"${BSP_MCU_FAMILY}\" STREQUAL " + FrameworkFileChecks.Quote(family.ID) + ")");
			writer.Indent();
			WriteSystemVariables(writer, family.AdditionalSystemVars);
			FrameworkFileChecks.WriteFileList(writer, "BSP_SOURCES", family.AdditionalHeaderFiles ?? new string[0], conditions);
			WriteFlags(writer, family.CompilationFlags);
			writer.Unindent();
			writer.WriteLine("endif()");
		}
		writer.WriteLine("");
		FrameworkFileChecks.WriteFrameworks(writer, bsp.Frameworks, bsp.FileConditions);
		FrameworkFileChecks.WriteRules(writer, path, RulesFileName);
	}

	/// <summary>
	/// The device's (or family's) own variables, under the CMake names that the conditions and
	/// paths of the rules read them by ($$SYS:X$$ as X, $$com.x:y$$ as BSP_CONFIGURATION_com.x__y).
	/// </summary>
	static void WriteSystemVariables(IndentedStringWriter writer, SysVarEntry[] variables)
	{
		foreach (var v in variables ?? new SysVarEntry[0])
		{
			if (string.IsNullOrEmpty(v.Key))
				continue;
			string name = v.Key.StartsWith("SYS:") ? v.Key.Substring(4) : ConditionCompiler.ConfigurationDefine(v.Key);
			writer.WriteLine("set(" + name + " " + FrameworkFileChecks.Quote(v.Value) + ")");
		}
	}

	static void WriteFlags(IndentedStringWriter writer, ToolFlags flags)
	{
		if (flags == null)
			return;
		WriteList(writer, "BSP_INCLUDE_DIRECTORIES", flags.IncludeDirectories);
		WriteList(writer, "BSP_PREPROCESSOR_MACROS", flags.PreprocessorMacros);
		WriteList(writer, "BSP_LIBRARY_DIRECTORIES", flags.AdditionalLibraryDirectories);
		WriteList(writer, "BSP_LIBRARIES", flags.AdditionalLibraries);
		WriteList(writer, "BSP_LINKER_INPUTS", flags.AdditionalLinkerInputs);
		WriteString(writer, "BSP_COMMON_FLAGS", flags.COMMONFLAGS);
		WriteString(writer, "BSP_C_FLAGS", flags.CFLAGS);
		WriteString(writer, "BSP_CXX_FLAGS", flags.CXXFLAGS);
		WriteString(writer, "BSP_AS_FLAGS", flags.ASFLAGS);
		WriteString(writer, "BSP_LD_FLAGS", flags.LDFLAGS);
		// The device's linker script comes first, so its family's does not replace it.
		if (!string.IsNullOrEmpty(flags.LinkerScript))
		{
			writer.WriteLine("if(NOT DEFINED BSP_LINKER_SCRIPT)");
			writer.WriteLine("\tset(BSP_LINKER_SCRIPT " + FrameworkFileChecks.Quote(flags.LinkerScript) + ")");
			writer.WriteLine("endif()");
		}
	}

	static void WriteList(IndentedStringWriter writer, string name, string[] values)
	{
		if (values != null && values.Length > 0)
			writer.WriteLine("list(APPEND " + name + " " + string.Join(" ", values.Select(FrameworkFileChecks.Quote).ToArray()) + ")");
	}

	static void WriteString(IndentedStringWriter writer, string name, string value)
	{
		if (!string.IsNullOrEmpty(value))
			writer.WriteLine("string(APPEND " + name + " " + FrameworkFileChecks.Quote(" " + value) + ")");
	}
}
