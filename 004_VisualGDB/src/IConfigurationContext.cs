using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CppProjectEngine.Reconstructed;
using MeldeTia.Tools;
using VisualGDB.Interfaces.Plugins;
using static Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry;

/// <summary>
/// The IntelliSense settings of one make configuration of a project file: its include directories,
/// forced includes and preprocessor macros (IMakeConfiguration.IncludePaths, ForcedIncludes and
/// PreprocessorDefinitions, ';'-separated), and the compiler specs detected for it (DetectedSpecs).
/// The detected specs live in the configuration's prefix file (gcc_&lt;configuration&gt;.h beside the
/// project file, in RawGCCSpecs' header form), which stands first among the forced includes.
/// IncludeDirs holds the detected directories and the ones the user added; ForcedIncludes and Macros
/// hold the user's own.
/// </summary>
internal class IConfigurationContext
{
	public const string CodeSenseMacro = "__DRAVIDOR_CODESENSE__";

	public List<string> IncludeDirs = new List<string>();
	public RawGCCSpecs DetectedSpecs;
	public List<string> ForcedIncludes = new List<string>();
	public List<PreprocessorMacro> Macros = new List<PreprocessorMacro>();

	public static IConfigurationContext Load(IProjectDescriptor cfg) => Load(cfg, out _);

	/// <summary>
	/// Returns null when the configuration is no make configuration.
	/// </summary>
	public static IConfigurationContext Load(IProjectDescriptor cfg, out string prefixFile)
	{
		prefixFile = null;
		if (!(cfg?.Configuration is IMakeConfiguration make))
			return null;

		string projectDir = Path.GetDirectoryName(cfg.Target.ProjectFilePath);
		string prefix = prefixFile = GetPrefixFile(projectDir, make);
		var result = new IConfigurationContext
		{
			IncludeDirs = SplitList(make.IncludePaths).ToList(),
			ForcedIncludes = SplitList(make.ForcedIncludes).Where(f => !IsPrefixFile(projectDir, f, prefix)).ToList(),
			Macros = SplitList(make.PreprocessorDefinitions).Select(d => PreprocessorMacro.FromAEqualsBForm(d, false)).ToList(),
		};
		if (File.Exists(prefixFile))
		{
			var resolver = new MacroPathResolver(projectDir, make);
			result.DetectedSpecs = RawGCCSpecs.LoadFromVSHeaderFile(prefixFile, p => resolver.Translate(p, false));
		}
		return result;
	}

	public void Save(IProjectDescriptor cfg) => ApplyTo(cfg.Target, (IMakeConfiguration)cfg.Configuration);

	/// <summary>
	/// Writes the settings into the configuration; the detected specs (when there are any) go to the
	/// prefix file, which is then named first among the forced includes.
	/// </summary>
	public void ApplyTo(BuildTarget3 target, IMakeConfiguration make)
	{
		string projectDir = Path.GetDirectoryName(target.ProjectFilePath);
		string prefixFile = GetPrefixFile(projectDir, make);
		var forcedIncludes = new List<string>();
		if (DetectedSpecs != null)
		{
			var resolver = new MacroPathResolver(projectDir, make);
			DetectedSpecs.SaveToVSHeaderFile(prefixFile, p => resolver.Translate(p, true), CodeSenseMacro);
			forcedIncludes.Add(Path.GetFileName(prefixFile));
		}
		forcedIncludes.AddRange(ForcedIncludes.EnsureNotNull().Where(f => !IsPrefixFile(projectDir, f, prefixFile)));

		make.IncludePaths = string.Join(";", IncludeDirs.EnsureNotNull());
		make.ForcedIncludes = string.Join(";", forcedIncludes);
		make.PreprocessorDefinitions = string.Join(";", Macros.EnsureNotNull().Where(m => m != null).Select(m => m.ToString()));
	}

	static string GetPrefixFile(string projectDir, IMakeConfiguration make) => Path.Combine(projectDir, "gcc_" + make.Name + ".h");

	static bool IsPrefixFile(string projectDir, string entry, string prefixFile)
	{
		try
		{
			return string.Equals(Path.GetFullPath(Path.Combine(projectDir, entry.Trim('"'))), Path.GetFullPath(prefixFile), StringComparison.InvariantCultureIgnoreCase);
		}
		catch
		{
			return false;
		}
	}

	static IEnumerable<string> SplitList(string list) => (list ?? "").Split(';').Select(s => s.Trim()).Where(s => s != "");

	/// <summary>
	/// Translates the paths stored in the prefix file: a directory under the project directory is
	/// stored relative to it (Translate(path, true)) and read back as a full path (Translate(path, false)), with the
	/// configuration's macros expanded; any other path is kept as it is.
	/// </summary>
	public class MacroPathResolver
	{
		readonly string projectDir;
		readonly IVCConfiguration configuration;

		public MacroPathResolver(string projectDir, IVCConfiguration configuration)
		{
			this.projectDir = projectDir;
			this.configuration = configuration;
		}

		public string Translate(string path, bool toFile)
		{
			if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(projectDir))
				return path;
			if (toFile)
			{
				if (!Path.IsPathRooted(path))
					return path;
				var relative = NativePath.GetRelativePath2(projectDir, path, false);
				if (relative == null || Path.IsPathRooted(relative) || relative.StartsWith(".."))
					return path;
				return relative == "" ? "." : relative;
			}

			if (path.Contains("$(") && configuration != null)
				path = configuration.ExpandMacros(path);
			// "=" starts a path under the sysroot: it is resolved by the compiler, not here.
			if (path.StartsWith("=") || Path.IsPathRooted(path))
				return path;
			return Path.GetFullPath(Path.Combine(projectDir, path));
		}
	}
}
