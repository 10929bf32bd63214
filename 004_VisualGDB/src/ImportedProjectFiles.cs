using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using Dravidor.PropertyEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// The projects from other tools that an embedded CMake project imports: its CMake file registers
/// each one with register_imported_project(NAME &lt;target&gt; [LEVEL &lt;n&gt;]), the target made
/// from it is the add_bsp_based_executable(NAME &lt;target&gt; ...) of the same file, and what the
/// import gave (ImportedProjectProfile) is kept beside the CMake file under the target's name.
/// </summary>
public static class ImportedProjectFiles
{
	public const string RegisterStatement = "register_imported_project";

	/// <summary>
	/// One imported project of a CMake file.
	/// </summary>
	public class ImportedProjectDescriptor
	{
		/// <summary>
		/// The CMake file that registers the project.
		/// </summary>
		public string FullPath;

		/// <summary>
		/// The NAME the project is registered under: the target that it was imported into.
		/// </summary>
		public string InclusionPath;

		public ImportedProjectProfile Profile;
	}

	/// <summary>
	/// The profile of the project imported into the target: "&lt;target&gt;.imported.xml" beside
	/// the CMake file.
	/// </summary>
	public static string GetProfileLocation(string cmakeFile, string inclusionPath)
	{
		return Path.Combine(Path.GetDirectoryName(cmakeFile), inclusionPath + ".imported.xml");
	}

	/// <summary>
	/// The projects that the CMake file registers and whose profile is there; a missing CMake file
	/// registers none, and a registration without a NAME or without a profile is skipped.
	/// </summary>
	public static IEnumerable<ImportedProjectDescriptor> EnumerateImportedProjects(string cmakeFile)
	{
		if (!File.Exists(cmakeFile))
			yield break;

		var document = new CMakeFileSet().Load(cmakeFile);
		foreach (CMakeStatement statement in document.Statements.ToArray())
		{
			if (!statement.IsCommand(RegisterStatement))
				continue;
			string name = GetKeywordValue(statement, "NAME");
			if (string.IsNullOrEmpty(name))
				continue;
			string profile = GetProfileLocation(cmakeFile, name);
			if (!File.Exists(profile))
				continue;
			yield return new ImportedProjectDescriptor { FullPath = cmakeFile, InclusionPath = name, Profile = XmlTools.LoadObject<ImportedProjectProfile>(profile) };
		}
	}

	/// <summary>
	/// The argument after the keyword (compared without case); null when it has none.
	/// </summary>
	static string GetKeywordValue(CMakeStatement statement, string keyword)
	{
		var args = statement.Arguments.Select(a => a.Text).ToList();
		int index = args.FindIndex(a => string.Equals(a, keyword, StringComparison.InvariantCultureIgnoreCase));
		return index < 0 || index + 1 >= args.Count ? null : args[index + 1];
	}

	/// <summary>
	/// The properties of the target that the statement (such as add_bsp_based_executable) of the
	/// CMake file declares with the NAME targetName, from the embedded target definition of that
	/// statement (targetKind names the kind of target in the messages). Edits of them go to the
	/// file's statements.
	/// </summary>
	public static PropertySet FindTarget(CMakeFileSet files, string cmakeFile, string statementName, string targetKind, string targetName)
	{
		var document = files.Load(cmakeFile);
		CMakeStatement declaration = document.Statements.OfType<CMakeStatement>().FirstOrDefault(s => s.IsCommand(statementName) && string.Equals(GetKeywordValue(s, "NAME"), targetName, StringComparison.InvariantCultureIgnoreCase))
			?? throw new Exception($"Could not find the {statementName}() statement of {targetName} in {cmakeFile}");

		string definitionRoot = Path.Combine(AppHost.InstallDirectory, "CMake", "TargetDefinitions");
		var definitions = new ComponentLocation(Path.Combine(definitionRoot, "embedded"), Diagnostics2.Log, new ComponentLocation(definitionRoot, Diagnostics2.Log, null));
		var definition = definitions.FindDefinition(statementName) ?? throw new Exception($"Failed to locate the {targetKind} target definition for {statementName}()");

		var keywords = new HashSet<string> { "EXECUTABLE", "GCC", "CMAKE" };
		var router = definition.GetStatementRouter(keywords, true) ?? throw new Exception("Failed to load statement descriptors for " + targetName);
		var rules = definition.GetParseResult(keywords, null) ?? throw new Exception("Failed to load property descriptors for " + targetName);

		var location = new TargetBacktraceEntry { RawFilePath = cmakeFile, LineNumber = ((ISourceRangeProvider)declaration).Range.InclusiveStart.Line + 1, StatementName = declaration.Name };
		var logger = new IRewriteLogger(targetName, new[] { location }, new StatementReference { Backtrace = location, IsPrimary = true }, null, null, Path.GetDirectoryName(cmakeFile), null);
		return rules.CreateProperties(logger, files, null, router, null) ?? throw new Exception("Failed to instantiate structured properties for " + targetName);
	}

	/// <summary>
	/// Brings the build settings of an imported target up to a new import.
	/// </summary>
	public static class ArgumentUpdater
	{
		/// <summary>
		/// In each list (include directories, macros, library directories and libraries) the
		/// values of the old import are replaced with those of the new one and the user's own are
		/// kept; the linker script is the new import's. Paths are expanded with the macros and
		/// converted as the target lists them; a property that the target's definition lacks is
		/// left alone.
		/// </summary>
		public static void UpdatePaths(PropertySet target, ImportedExternalProject.InvariantProjectBuildSettings oldSettings, ImportedExternalProject.InvariantProjectBuildSettings newSettings, Dictionary<string, string> globalMacros, string cmakeDirectory, PathConverter converter)
		{
			string[] Paths(string[] paths) => paths.EnsureNotNull().Select(p => converter.Convert(Path.Combine(cmakeDirectory, VariableHelper.ExpandVariables(p, globalMacros)), false)).ToArray();
			string[] Values(string[] values) => values.EnsureNotNull().Select(v => VariableHelper.ExpandVariables(v, globalMacros)).ToArray();

			Update(target, "cc.includedirs", Paths(oldSettings?.IncludeDirectories), Paths(newSettings?.IncludeDirectories));
			Update(target, "cc.defines", Values(oldSettings?.PreprocessorMacros), Values(newSettings?.PreprocessorMacros));
			Update(target, "ld.libpath", Paths(oldSettings?.LibraryDirectories), Paths(newSettings?.LibraryDirectories));
			Update(target, "ld.libraries", Values(oldSettings?.LibraryNames), Values(newSettings?.LibraryNames));

			var script = target.FindProperty("ld.script", false);
			if (script != null && newSettings?.LinkerScript != null)
				PropertyExtensions.SetString(script, Paths(new[] { newSettings.LinkerScript })[0]);
		}

		static void Update(PropertySet target, string name, string[] previous, string[] replacement)
		{
			var property = target.FindProperty(name, false);
			if (property == null)
				return;
			var current = PropertyExtensions.GetList(property).EnsureNotNull();
			var updated = current.Except(previous).Concat(replacement).Distinct().ToArray();
			if (!updated.SequenceEqual(current))
				PropertyExtensions.SetList(property, updated);
		}
	}
}
