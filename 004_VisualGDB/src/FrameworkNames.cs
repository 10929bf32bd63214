using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// Writes the frameworks file of a CMake project that is not built from a BSP (the Pico SDK
/// project: DravidorFrameworks.cmake, which its CMakeLists.txt includes through
/// DRAVIDOR_FRAMEWORKS_FILE): one library target for each embedded framework that the project
/// references, named as PicoCMakeProjectSubsystem lists it in target_link_libraries().
/// </summary>
internal class FrameworkNames
{
	/// <summary>
	/// How the project uses the frameworks: CMake links each one as an INTERFACE library, so its
	/// sources are built with the executable that links it.
	/// </summary>
	public enum FrameworkUsageMode
	{
		CMake,
	}

	readonly IndentedStringWriter m_Writer = new IndentedStringWriter();

	public FrameworkNames(FrameworkUsageMode mode)
	{
	}

	/// <summary>
	/// The CMake target of a framework: its ID with ':' and ' ' made '_' ("com.x:my fw" is
	/// "com.x_my_fw").
	/// </summary>
	public static string ToCMakeFrameworkDirectory(EmbeddedFramework framework)
	{
		return FrameworkFileChecks.TargetName(framework.ID);
	}

	/// <summary>
	/// Adds a line to the file being written, at the current indentation.
	/// </summary>
	protected void Content(string line)
	{
		m_Writer.WriteLine(line);
	}

	/// <summary>
	/// What the framework's target passes on to what links it, beyond its sources: the targets of
	/// the frameworks it requires, where the file defines them.
	/// </summary>
	protected virtual void AddFrameworkLinkFlags(EmbeddedFramework framework, string cmakeTargetName)
	{
		foreach (var required in framework.RequiredFrameworks ?? new string[0])
		{
			Content("if(TARGET " + FrameworkFileChecks.TargetName(required) + ")");
			Content("\ttarget_link_libraries(" + cmakeTargetName + " " + Scope + " " + FrameworkFileChecks.TargetName(required) + ")");
			Content("endif()");
		}
	}

	const string Scope = "INTERFACE";

	/// <summary>
	/// Writes the file at path for the frameworks of the device's toolchain that fit the device
	/// and whose ID or class ID the set names, with the set's configuration values (the
	/// framework's defaults for the others). The file is left alone when its text is unchanged,
	/// so that CMake does not reconfigure for nothing.
	/// </summary>
	public void PopulateFrameworksFile(LoadedBSP.ConfiguredMCU mcu, ConfiguredFrameworkSet frameworks, string path)
	{
		var ids = new HashSet<string>((frameworks?.IDs ?? new string[0]).Where(id => !string.IsNullOrEmpty(id)));
		var selected = new List<EmbeddedFramework>();
		if (mcu?.BSP?.Toolchain != null)
			foreach (var fw in AppHost.FrameworkCatalog.EnumerateEmbeddedFrameworks(mcu.BSP.Toolchain))
				if (fw.ID != null && fw.IsCompatibleWithMCU(mcu.ExpandedMCU?.ID) && (ids.Contains(fw.ID) || (fw.ClassID != null && ids.Contains(fw.ClassID))))
					selected.Add(fw);

		FrameworkFileChecks.WriteHeader(m_Writer, "the frameworks referenced by the project");
		if (mcu?.BSP?.Directory != null)
			Content("set(BSP_ROOT \"" + mcu.BSP.Directory.Replace('\\', '/') + "\")");

		// The framework conditions of the files (ReferencesFramework) test these.
		foreach (var fw in selected)
			Content("set(" + ConditionCompiler.FrameworkDefine(fw.ID) + " 1)");
		foreach (var kv in frameworks?.Config?.Entries ?? new PropertyDictionary.KeyValue[0])
			if (kv.Key != null)
				Content("set(" + ConditionCompiler.ConfigurationDefine(kv.Key) + " " + FrameworkFileChecks.Quote(kv.Value) + ")");
		Content("");

		foreach (var fw in selected)
		{
			string target = ToCMakeFrameworkDirectory(fw);
			var conditions = new Dictionary<string, Condition>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var fc in fw.RelatedEFP?.Package?.FileConditions ?? new FileCondition[0])
				if (fc.FilePath != null && fc.ConditionToInclude != null)
					conditions[fc.FilePath] = fc.ConditionToInclude;

			Content("if(NOT TARGET " + target + ")");
			m_Writer.Indent();
			if (fw.RelatedEFP?.Directory != null)
				Content("set(FRAMEWORK_ROOT \"" + fw.RelatedEFP.Directory.Replace('\\', '/') + "\")");
			FrameworkFileChecks.WriteConfigurationDefaults(m_Writer, fw.ConfigurableProperties);

			string listName = target + "_SOURCES";
			Content("set(" + listName + ")");
			FrameworkFileChecks.WriteFileList(m_Writer, listName, (fw.AdditionalSourceFiles ?? new string[0]).Concat(fw.AdditionalHeaderFiles ?? new string[0]).Where(s => !string.IsNullOrEmpty(s)), conditions);
			Content("add_library(" + target + " INTERFACE)");
			Content("target_sources(" + target + " " + Scope + " ${" + listName + "})");
			if (fw.AdditionalIncludeDirs?.Length > 0)
				Content("target_include_directories(" + target + " " + Scope + " " + string.Join(" ", fw.AdditionalIncludeDirs.Select(FrameworkFileChecks.Quote).ToArray()) + ")");
			if (fw.AdditionalPreprocessorMacros?.Length > 0)
				Content("target_compile_definitions(" + target + " " + Scope + " " + string.Join(" ", fw.AdditionalPreprocessorMacros.Select(FrameworkFileChecks.Quote).ToArray()) + ")");
			AddFrameworkLinkFlags(fw, target);
			m_Writer.Unindent();
			Content("endif()");
			Content("");
		}

		m_Writer.WriteFileIfChanged(path);
	}
}
