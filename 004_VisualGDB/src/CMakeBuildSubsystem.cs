/*
 * Connects a CMake project to the build tooling by reading resolved toolchain, configuration and
 * target settings from the CMake build directory through short-lived read-only CMakeScriptReader
 * sessions. Values in the CMakeOverrides given to the constructor take precedence over what the
 * session reports. These settings become the compiler and linker flag sets used for GCC spec
 * queries, build states and exported templates. Edits flow the other way: AddBuildFlagValues and
 * AddBuildFlags collect changes into a CMakeOverrides object, and ApplyState writes them back
 * through a session, rewrites or deletes the toolchain file and applies per-target linker
 * settings. ImportCMakeFlags turns the compile commands database into per-file code-sense
 * configurations, mapping paths through the nested resolver.
 */
using BSPEngine;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Reconstructed;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Interfaces.Plugins;

internal class CMakeBuildSubsystem : IProjectConfigurator, BuildSettingsProvider, IBuildSettingsProvider, IDisposable, CodeSenseHandler
{
	protected CMakeBuildSubsystemSettings cmakeSettings;
	protected PathSegments projectContext;
	protected ITemplateProvider buildEngine;
	private EnvironmentService environment;
	/// <summary>
	/// May be null; when set, each value it holds replaces the matching value read from the build
	/// directory.
	/// </summary>
	private CMakeOverrides overrides;

	public bool UsesDefaultSettings => false;
	public ManagedToolchain Toolchain
	{
		get { return overrides?.Toolchain; }
	}

	/// <summary>
	/// Readonly and initialized to true, so SupportsManagedToolchain reports true for every
	/// instance.
	/// </summary>
	readonly bool isAvailable = true;

	public CMakeBuildSubsystem(PathSegments projectContext, CMakeBuildSubsystemSettings settings, ITemplateProvider buildEngine, EnvironmentService environment, CMakeOverrides overrides)
	{
		cmakeSettings = settings;
		this.projectContext = projectContext;
		this.buildEngine = buildEngine;
		this.environment = environment;
		this.overrides = overrides;
	}

	public void Dispose()
	{
	}

	public string BuildDirectory
	{
		// Each read-only session opens this directory.
		get { return environment.GetCMakeListsPath(projectContext); }
	}

	/// <summary>
	/// Builds the source-relative CMakeLists.txt path and lets MaybeAdjustMappedFile remap it when
	/// the source directory moves. The parent directory is stored into the passed settings, not
	/// into cmakeSettings. Example: "src" gives "src\CMakeLists.txt", and if the path is left
	/// unchanged the stored directory is "src" again.
	/// </summary>
	public void ApplyCMakeListsPath(string oldSourceDir, string newSourceDir, BuildSubsystemSettingsBase settings)
	{
		string oldCMakeLists = cmakeSettings.RelativeSourceDirectory + "\\CMakeLists.txt";
		string effectiveCMakeListPath = oldCMakeLists;
		ProjectValidator.MaybeAdjustMappedFile(oldSourceDir, newSourceDir, oldCMakeLists, ref effectiveCMakeListPath);
		(settings as CMakeBuildSubsystemSettings).RelativeSourceDirectory = PathUtil2.ParentDirectory(effectiveCMakeListPath);
	}

	/// <summary>
	/// Toolchain, options and target are each chosen on their own from the overrides or the
	/// session, so a partial override mixes both sources; Arguments always come from the session.
	/// </summary>
	public EnvironmentService.ToolchainBuildInfo GetResolvedSettings()
	{
		using (var session = OpenReadOnlyBuildSession())
		{
			var rs = new EnvironmentService.ToolchainBuildInfo();
			if (overrides != null && overrides.CommonSettings.HasValue)
				rs.Toolchain = overrides.CommonSettings.Value;
			else
				rs.Toolchain = session.GetCommonSettings();
			// A configuration type in the overrides means its ConfigFlags are used, and the
			// configured build type is not looked up.
			if (overrides != null && overrides.ConfigurationType.HasValue)
				rs.Options = overrides.ConfigFlags;
			else
				rs.Options = session.GetConfigFlags(cmakeSettings.ConfigurationType.ToString());
			if (overrides != null && overrides.MainTarget.HasValue)
				rs.Target = overrides.MainTarget.Value;
			else
				rs.Target = session.GetTarget(cmakeSettings.MainCMakeTarget);

			rs.Arguments = session.GetConfigureArgs();
			return rs;
		}
	}

	/// <summary>
	/// A nullable comparison, so overrides without a configuration type never match and the session
	/// is read instead.
	/// </summary>
	public CMakeScriptReader.ConfigFlags GetBuildTypeSettings(CMakeBuildSubsystemSettings.CMakeBuildType configurationType)
	{
		if (overrides != null && configurationType == overrides.ConfigurationType)
			return overrides.ConfigFlags;

		using (var session = OpenReadOnlyBuildSession())
			return session.GetConfigFlags(configurationType.ToString());
	}

	public CMakeScriptReader.TargetSettings GetTargetInfo(string target)
	{
		// Needs both a matching target ID and a stored target value; otherwise the target is read
		// from the build directory.
		if (overrides != null && target == overrides.MainTargetID && overrides.MainTarget.HasValue)
			return overrides.MainTarget.Value;

		using (var session = OpenReadOnlyBuildSession())
			return session.GetTarget(target);
	}

	/// <summary>
	/// Replacements run in order, each on the output of the previous one, and a null source passes
	/// through unchanged. Example: "${CMAKE_SOURCE_DIR}/ld/app.ld" with the map used below becomes
	/// "ld/app.ld".
	/// </summary>
	static string ReplaceWords(string source, IEnumerable<KeyValuePair<string, string>> pairs)
	{
		if (source == null)
			return null;
		foreach (var kv in pairs)
		{
			if (source.Contains(kv.Key))
				source = source.Replace(kv.Key, kv.Value);
		}
		return source;
	}

	/// <summary>
	/// Example: "${CMAKE_SYSROOT}/usr/include" becomes "=/usr/include"; other strings are returned
	/// unchanged.
	/// </summary>
	public static string ToSysrootMarker(string src)
	{
		if (src.StartsWith("${CMAKE_SYSROOT}"))
			return "=" + src.Substring("${CMAKE_SYSROOT}".Length);
		return src;
	}

	/// <summary>
	/// Inverse of ToSysrootMarker: "=/usr/include" becomes "${CMAKE_SYSROOT}/usr/include".
	/// </summary>
	public static string ToSysrootVariable(string src)
	{
		if (src.StartsWith("="))
			return "${CMAKE_SYSROOT}" + src.Substring(1);
		return src;
	}

	/// <summary>
	/// Merges base toolchain flags with per-configuration options. It uses the overridden
	/// configuration type when there is one, matching what GetResolvedSettings picked.
	/// </summary>
	ToolFlags ParseCMakeFlags()
	{
		var buildInfo = GetResolvedSettings();
		CMakeBuildSubsystemSettings.CMakeBuildType config;
		if (overrides != null && overrides.ConfigurationType.HasValue)
			config = overrides.ConfigurationType.Value;
		else
			config = cmakeSettings.ConfigurationType;

		string c = buildInfo.Toolchain.CFLAGS;
		string cxx = buildInfo.Toolchain.CXXFLAGS;
		// Every configuration except Debug gets -DNDEBUG on the base C and C++ flags before the
		// per-configuration options are appended.
		if (config != CMakeBuildSubsystemSettings.CMakeBuildType.Debug)
		{
			c += " -DNDEBUG";
			cxx += " -DNDEBUG";
		}

		var replacements = new Dictionary<string, string> { { "${CMAKE_SOURCE_DIR}/", "" } };
		// Removes the "${CMAKE_SOURCE_DIR}/" prefix from each linker flag so paths become relative
		// to the source directory.
		var ldFlags = ArrayComparer.SelectToArray<string, string>(buildInfo.Target.LinkerFlags, src => ReplaceWords(src, replacements));
		// Library directories come as one string; the result below splits it on single spaces, and
		// null stays null.
		var libDirs = ReplaceWords(buildInfo.Toolchain.LibraryDirectories, replacements);

		return new ToolFlags
		{
			CFLAGS = LoadedBSP.Combine(c, buildInfo.Options.CFLAGS, " "),
			CXXFLAGS = LoadedBSP.Combine(cxx, buildInfo.Options.CXXFLAGS, " "),
			IncludeDirectories = ArrayComparer.SelectToArray<string, string>(buildInfo.Toolchain.IncludeDirectories, x => ToSysrootMarker(x.Trim('"'))),
			PreprocessorMacros = buildInfo.Toolchain.PreprocessorMacros,
			AdditionalLibraryDirectories = libDirs?.Split(' '),
			LDFLAGS = ldFlags == null ? null : String.Join(" ", ldFlags),
		};
	}

	CMakeScriptReader OpenReadOnlyBuildSession()
	{
		// A new reader per call; callers wrap it in using so it is disposed after each query.
		return new CMakeScriptReader(BuildDirectory, null);
	}

	/// <summary>
	/// Legacy mode is detected only by the absence of ProjectModeSettings.
	/// </summary>
	public bool UsesLegacySettings => cmakeSettings.ProjectModeSettings == null;

	/// <summary>
	/// Returns null without reading CMake state when the project context has no toolchain.
	/// </summary>
	public RawGCCSpecs ReadGccSpecs(ITemplateProvider printer)
	{
		ToolchainInfo toolchain = projectContext.Toolchain;
		if (toolchain == null)
			return null;
		var buildSettings = ParseCMakeFlags();

		CommandRunner2 runner = projectContext.BuildRunner;
		// Without a build runner, "/tmp" is used as the working directory.
		string workingDirectory = runner == null ? "/tmp" : runner.WorkingDirectory;

		var query = new ConfigureOptions(runner, runner, projectContext.BuildEnv, toolchain, buildSettings, workingDirectory, projectContext.VirtualizationRequest, null, null, !projectContext.IsRemote);
		RawGCCSpecs result = buildEngine.ReadGccSpecs(query);
		// Include directories from ParseCMakeFlags are already in "=" marker form, so mapping them
		// through ToSysrootMarker again leaves them unchanged.
		result?.AppendRelativeIncludeDirsFromList(buildSettings.IncludeDirectories?.Select(ToSysrootMarker));
		return result;
	}

	/// <summary>
	/// Target kind defaults to Executable, which is kept when the main target is not found.
	/// </summary>
	public CompilerInfo GetCompilerInfo()
	{
		var provider = new CMakeProjectProvider(projectContext.ProjectDirectory, null, null, false);

		ProjectTargetType main = ProjectTargetType.Executable;
		using (var session = OpenReadOnlyBuildSession())
		{
			var target = session.FindTarget(cmakeSettings.MainCMakeTarget);
			if (target != null)
			{
				if (target.IsSharedLibrary)
					main = ProjectTargetType.SharedLibrary;
				else if (StringComparer.InvariantCultureIgnoreCase.Compare(target.Command.Name, "add_executable") != 0)
					main = ProjectTargetType.StaticLibrary;
			}
		}
		return new CMakeTargetCompilerInfo(provider, cmakeSettings, main, projectContext.Configuration.ConfigurationName, projectContext.ProjectDirectory);
	}

	/// <summary>
	/// Empty container that AddBuildFlagValues and AddBuildFlags fill and ApplyState consumes.
	/// </summary>
	public object CreateState()
	{
		return new CMakeOverrides();
	}

	/// <summary>
	/// Order matters: files are added first, then overrides are saved into the CMake state, then
	/// the toolchain file is written, and finally MCU, per-target linker and preset changes are
	/// applied.
	/// </summary>
	public void ApplyState(BuildManager manager, object settings)
	{
		CMakeOverrides data = SettingsCaster.Cast<CMakeOverrides>(settings);
		manager.AddFiles(data.AddedFiles);

		if (manager.Context.ProjectDirectory != null)
		{
			using (var session = OpenReadOnlyBuildSession())
			{
				// Include directories were stored in variable form by AddBuildFlagValues; this
				// converts any remaining "=" markers back to "${CMAKE_SYSROOT}" before saving.
				string[] includes = data.CommonSettings.HasValue ? data.CommonSettings.GetValueOrDefault().IncludeDirectories : null;
				if (includes != null)
				{
					// CommonSettings is a nullable value type, so the value is copied out, changed
					// and assigned back.
					var commonSettings = data.CommonSettings.Value;
					commonSettings.IncludeDirectories = commonSettings.IncludeDirectories.Select(ToSysrootVariable).ToArray();
					data.CommonSettings = commonSettings;
				}

				string configurationType = data.ConfigurationType.HasValue ? data.ConfigurationType.Value.ToString() : null;
				session.ApplyOverrides(data.CommonSettings, configurationType, data.ConfigFlags, data.MainTargetID, data.MainTarget);
				// The test-framework path rewriter is set only when files were added and the test
				// framework is not skipped.
				if (data.AddedFiles != null && !projectContext.SkipTestFramework)
					session.SetPathRewriter(projectContext.TestFramework, RewriteTestFrameworkPaths);
				session.Save(false);
			}

			if (data.Toolchain != null)
			{
				// Sandboxed contexts skip the file work, but ToolchainID is still updated below.
				if (!EnvironmentService.IsSandboxed(projectContext))
				{
					string toolchainFileName = CMakeConfigurationFactory.GetToolchainFileName(projectContext.Configuration.ConfigurationName, projectContext.IdeInfo?.CMakeInfo != null);
					string toolchainFile = Path.Combine(manager.Context.ProjectDirectory, toolchainFileName);
					IProjectEditContext projEditCtx = manager.EditContext;
					// The file entry is removed first, so the rewrite branch re-adds it once and
					// the default-toolchain branch leaves it out.
					projEditCtx.CategorizedFolders.Sources.RemoveFileByName(toolchainFileName);
					if (data.Toolchain.ComputedToolchain?.IsDefaultToolchain() ?? false)
					{
						if (File.Exists(toolchainFile))
							File.Delete(toolchainFile);
					}
					else
					{
						RemoteHostSettings host = manager.Context.BuildHost;
						// With no build host, the transport is the enum's default value.
						TransportType transportType = host == null ? default(TransportType) : host.Transport;
						CMakeConfigurationFactory.WriteCMakeToolchainFile(toolchainFile, data.Toolchain, manager.Context.ToolchainType, transportType, cmakeSettings.CMakeSystemName, projectContext.RelativeToolchainPaths, null);
						projEditCtx.CategorizedFolders.Sources.AddFile(toolchainFileName, null, false);
					}
				}
				cmakeSettings.ToolchainID = data.Toolchain.Key;
			}
		}

		// Applied only when the build engine implements IMcuHandler; otherwise the MCU
		// configuration is ignored.
		if (data.McuConfiguration != null)
			(buildEngine as IMcuHandler)?.ApplyMcuConfiguration(data.McuConfiguration);

		if (data.TargetOverrides != null)
		{
			var project = manager.Target.GetExposedObject() as CMakeProject;
			if (project != null)
			{
				foreach (var kv in data.TargetOverrides)
				{
					CMakeTargetItem target;
					// An empty key, stored by AddBuildFlags for a null root, selects the startup
					// target.
					if (string.IsNullOrEmpty(kv.Key))
						target = project.GetStartupTarget(true);
					else
						target = project.TargetNodes.FirstOrDefault(t => t.TargetName == kv.Key);

					// An unknown target name aborts the remaining overrides with an exception.
					if (target == null)
						throw new Exception("Could not find a target object for " + kv.Key);

					project.EditManager.ApplyLinkerSettings(target.Target, kv.Value);
				}
			}
		}

		if (data.LoadCMakePresets.HasValue)
		{
			cmakeSettings.LoadCMakePresets = data.LoadCMakePresets.GetValueOrDefault();
			var project = manager.Target?.GetExposedObject() as CMakeProject;
			// With a live CMake project the preset change is applied at once; otherwise the user
			// is asked to reopen the solution.
			if (project != null)
			{
				project.ApplySolutionChanges(null);
				return;
			}
			Dialogs2.ShowMessage("CMake preset mode has been changed. Please reopen the solution to apply it.");
		}
	}

	public BuildState GetDefaultBuildState()
	{
		return BuildState.Create(ParseCMakeFlags(), new[] { BuildDirectory });
	}

	public CMakeBuildSubsystemSettings BuildSettings
	{
		get { return cmakeSettings; }
	}

	public string CompileCommandsPath
	{
		get { return environment.GetCompileCommandsPath(projectContext); }
	}

	/// <summary>
	/// Builds per-file compiler argument overrides from the compile commands database. Errors for
	/// one entry are logged and skipped, and any other failure is logged once by the outer handler.
	/// </summary>
	public void ImportCMakeFlags(CodeSenseProfile profileStructure, ICppLanguageService languageService)
	{
		try
		{
			var cs = languageService?.InnerService.GetCppCodeSenseService();
			string compileCommands = CompileCommandsPath;
			if (!String.IsNullOrEmpty(compileCommands) && File.Exists(compileCommands))
			{
				languageService.ReportLogLine(false, "Importing CMake CFLAGS from " + compileCommands + "...");

				Func<string, string> postprocStep = null;
				// Local projects get a step that reads a file's text by path; remote projects pass
				// null.
				if (!projectContext.IsRemote)
					postprocStep = x => File.ReadAllText(x);

				var db = new CompileCommandDatabase(compileCommands);
				List<CodeSenseProfile.PerFileConfiguration> cfgs = new List<CodeSenseProfile.PerFileConfiguration>();

				SourcePathResolver pathMapper = new SourcePathResolver(projectContext);
				var defCFlags = profileStructure.DefaultCFLAGS;
				var defCppFlags = profileStructure.DefaultCXXFLAGS;

				using (var acc = new CodeModelEntry.FlagPipeline(false))
				{
					foreach (var cacheEntry in db.Commands)
					{
						try
						{
							var cachedSource = pathMapper.ResolvePath(cacheEntry.FullPath);
							var relativePath = NativePath.GetRelativePath2(projectContext.ProjectDirectory, cachedSource, false);
							// Files ending in ".c" (ignoring case) use the default C flags as the
							// base; all others use the C++ defaults.
							bool isC = relativePath.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase);
							var flags = cacheEntry.BuildCommandLine(postprocStep, cs);

							foreach (var chunk in flags.Chunks)
								chunk.Arguments = chunk.Arguments.Select(kv => kv.WithValue(pathMapper.ResolvePath(kv.Value), false)).Where(x => x.Value != null).ToList();

							var overrides = flags.BuildCompilerFlagChunk(acc, null);
							// Entries whose flag chunk is marked suspicious add no configuration.
							if (!overrides.IsSuspicious)
								cfgs.Add(new CodeSenseProfile.PerFileConfiguration { FilePathRelativeToProject = relativePath, CompilerArgumentsOverride = overrides.GetText(isC ? defCFlags : defCppFlags) });
						}
						catch (Exception ex)
						{
							languageService.ReportLogLine(true, "Failed to parse CMake CFLAGS for " + cacheEntry.File + ": " + ex.Message);
						}
					}
				}

				// The resolver records each unmapped path once, so each one is reported once.
				foreach (var missing in pathMapper.MissingSources)
					languageService.ReportLogLine(true, missing + " is not cached on the Windows side. Please cache it via Tools->Linux Source Cache Manager");

				// The compile commands file is recorded as a profile dependency only when at least
				// one configuration was produced.
				if (cfgs.Count > 0)
				{
					profileStructure.PerFileConfigurations = LoadedBSP.Combine(profileStructure.PerFileConfigurations, cfgs.ToArray());
					profileStructure.DependenciesRelativeToProject = LoadedBSP.Combine(profileStructure.DependenciesRelativeToProject, new[] { NativePath.GetRelativePath2(projectContext.ProjectDirectory, compileCommands, false) });
				}
			}
			else if (!String.IsNullOrEmpty(compileCommands))
			{
				try
				{
					languageService.ReportLogLine(false, compileCommands + " not found. CMake build flags will be imported when you build the project...");
					// The missing file is still listed as a dependency so the profile refers to it
					// before a build creates it; errors here are ignored.
					profileStructure.DependenciesRelativeToProject = LoadedBSP.Combine(profileStructure.DependenciesRelativeToProject, new[] { NativePath.GetRelativePath2(projectContext.ProjectDirectory, compileCommands, false) });
				}
				catch
				{
				}
			}
		}
		catch (Exception ex)
		{
			languageService.ReportLogLine(true, "Failed to parse compiler_commands.json from CMake: " + ex.Message);
		}
	}

	public BuildSettingsTemplate CreateBuildSettings(BuildConfig packager, TemplateOptions provider)
	{
		var flags = ProjectValidator.NormalizePaths(ParseCMakeFlags());
		// A linker script is packaged as a hidden file only when it is relative and does not climb
		// out of the project with "..".
		if (!String.IsNullOrEmpty(flags.LinkerScript) && !Path.IsPathRooted(flags.LinkerScript) && !flags.LinkerScript.StartsWith(".."))
			packager.ExtraHiddenFiles.Add(flags.LinkerScript);

		packager.ProjectConfigurationSpecificFiles[CMakeProjectProvider.CMakeFolderName] = true;
		return new CMakeBuildSettingsTemplate { Flags = flags, BuildSettings = cmakeSettings, CMakeListsExported = true };
	}

	/// <summary>
	/// Writes a toolchain file next to the project and adds it under the CMake folder. Null
	/// settings, edit context or toolchain make it return without doing anything.
	/// </summary>
	public static void AddCMakeFileToProject(IProjectEditContext projEditCtx, string value, ManagedToolchain toolchain, ToolchainType toolchainType, CMakeBuildSubsystemSettings cMakeBuildSettings, TransportType transportType)
	{
		if (cMakeBuildSettings == null || projEditCtx == null || toolchain == null)
			return;

		string toolchainFileName = CMakeConfigurationFactory.GetToolchainFileName(value, false);
		string toolchainFile = Path.Combine(Path.GetDirectoryName(projEditCtx.FullProjectPath), toolchainFileName);

		// A null computed toolchain compares as not false, so only a known non-default toolchain
		// produces a file.
		if (toolchain.ComputedToolchain?.IsDefaultToolchain() == false)
		{
			CMakeConfigurationFactory.WriteCMakeToolchainFile(toolchainFile, toolchain, toolchainType, transportType, cMakeBuildSettings.CMakeSystemName, false, null);
			try
			{
				projEditCtx.RootFolder.AddFolder(CMakeProjectProvider.CMakeFolderName, null).AddFile(toolchainFileName, null, false);
			}
			catch
			{
				// If adding under the CMake folder throws, the file is added to the project
				// directly.
				projEditCtx.AddFile(toolchainFileName);
			}
		}
	}

	public bool SupportsManagedToolchain => isAvailable;

	public void AddBuildFlagValues(IEnumerable<string> includeSources, ref object extraData)
	{
		// Paths are stored in "${CMAKE_SYSROOT}" variable form, the reverse of what
		// ParseCMakeFlags reports.
		includeSources = includeSources.Select(ToSysrootVariable);
		if (!(extraData is CMakeOverrides))
			extraData = new CMakeOverrides();
		var buildInfo = GetResolvedSettings();
		var existingDirectories = ArrayComparer.ToStringDictionary<bool>(buildInfo.Toolchain.IncludeDirectories, false, null);
		// Only directories not already in the resolved list are appended. The whole common
		// settings block is then stored, replacing any earlier CommonSettings in the overrides.
		buildInfo.Toolchain.IncludeDirectories = LoadedBSP.Combine(buildInfo.Toolchain.IncludeDirectories, ArrayComparer.SelectWhereToArray<string, string>(includeSources, x => x, x => !existingDirectories.ContainsKey(x)));
		(extraData as CMakeOverrides).CommonSettings = buildInfo.Toolchain;
	}

	public void AddBuildFlags(BuildFlagDefinition definition, string root, ref object extraData)
	{
		ProjectSettingsBundle bundle = definition.Settings;
		var ced = extraData as CMakeOverrides;
		if (ced == null)
			extraData = ced = new CMakeOverrides();

		// A null root with the test framework enabled changes the common flags: Linker text is
		// appended to CFLAGS and Debugger text to CXXFLAGS, and no target override is recorded.
		if (root == null && !projectContext.SkipTestFramework)
		{
			var buildInfo = GetResolvedSettings();
			if (!string.IsNullOrEmpty(bundle.Linker))
				buildInfo.Toolchain.CFLAGS += " " + bundle.Linker;
			if (!string.IsNullOrEmpty(bundle.Debugger))
				buildInfo.Toolchain.CXXFLAGS += " " + bundle.Debugger;
			ced.CommonSettings = buildInfo.Toolchain;
			return;
		}

		if (ced.TargetOverrides == null)
			ced.TargetOverrides = new Dictionary<string, BuildFlagDefinition>();
		// A null root is keyed as "" (the startup target in ApplyState); a later definition for
		// the same root replaces the earlier one.
		ced.TargetOverrides[root ?? ""] = definition;
	}

	public ConfigurationExport GetToolFlagsInfo()
	{
		return new ConfigurationExport { Flags = ParseCMakeFlags() };
	}

	/// <summary>
	/// Without a CMake project object, falls back to flags from ParseCMakeFlags; a missing target
	/// or raw model yields the default snapshot.
	/// </summary>
	public LinkerFlagsSnapshot GetLinkerFlags(BuildTarget3 buildTarget, string targetID)
	{
		var project = buildTarget.GetExposedObject() as CMakeProject;
		if (project == null)
			return new LinkerFlagsSnapshot(ParseCMakeFlags(), null);

		CMakeTargetItem target = project.TargetNodes.FirstOrDefault(t => t.TargetName == targetID);
		if (target?.Target?.RawModel == null)
			return default(LinkerFlagsSnapshot);

		List<string> libraries = new List<string>();
		List<string> libraryDirectories = new List<string>();
		List<string> linkerInputs = new List<string>();
		foreach (var fragment in DataExtensions.EnsureNotNull(target.Target.RawModel.link.commandFragments))
		{
			// Fragments are split on spaces. Example: "-L/opt/lib -lm main.o" gives directory
			// "/opt/lib", library "m" and input "main.o", and other "-" options are dropped.
			foreach (string part in (fragment.fragment ?? "").Split(' '))
			{
				if (part.StartsWith("-l"))
					libraries.Add(part.Substring(2));
				else if (part.StartsWith("-L"))
					libraryDirectories.Add(part.Substring(2));
				else if (!part.StartsWith("-"))
					linkerInputs.Add(part);
			}
		}

		return new LinkerFlagsSnapshot
		{
			LinkerInputs = linkerInputs.ToArray(),
			Libraries = libraries.ToArray(),
			LibraryDirectories = libraryDirectories.ToArray(),
			Label = target.Target.RawModel.link.sysroot.path,
		};
	}

	/// <summary>
	/// Only remote projects are rewritten; a missing test-framework subdirectory there throws. The
	/// replacement is lazy and runs when the session enumerates the paths.
	/// </summary>
	IEnumerable<string> RewriteTestFrameworkPaths(IEnumerable<string> paths, Dictionary<string, string> variables, TestFrameworkSettings testFramework)
	{
		if (projectContext.IsRemote)
		{
			if (projectContext.ProjectSettings.TestFrameworkSubdirectory == null)
				throw new Exception("Internal error: test framework subdir undefined");

			// The old prefix is the SYS:TESTFW_BASE variable followed by "/" and the framework
			// definition ID.
			string oldPrefix = variables["SYS:TESTFW_BASE"] + "/" + testFramework.Definition.ID;
			paths = paths.Select(p => p.Replace(oldPrefix, projectContext.ProjectSettings.TestFrameworkSubdirectory));
		}
		return paths;
	}

	/// <summary>
	/// Maps build-side source paths to local ones and records those it cannot map.
	/// </summary>
	private class SourcePathResolver
	{
		private PathSegments context;
		private MountModels.MountTable mountPoints;
		private Dictionary<string, bool> missingSources = new Dictionary<string, bool>();

		public SourcePathResolver(PathSegments context)
		{
			this.context = context;
		}

		public string ResolvePath(string path)
		{
			// Source directory mappings are tried first; remote mount points are used only when
			// they give no result.
			string result = context.CurrentSourceDirMapping.GDBSourcePathToLocalSourcePath(path, context.BuildEnv, context.IsRemote, false);
			if (result == null && context.IsRemote)
			{
				// Mount points are fetched lazily. A failed fetch is swallowed and leaves the
				// field null, so the next call tries again.
				if (mountPoints == null)
				{
					try
					{
						mountPoints = AppHost.ActionRunner.Remote.MountPointResolver.GetMountPoints(context.BuildHost.HostName);
					}
					catch
					{
					}
				}
				if (mountPoints != null)
					result = mountPoints.TranslatePath(path);
			}

			// Unmapped paths go into a dictionary, so each missing source is recorded once however
			// often it is resolved.
			if (result == null)
				missingSources[path] = true;
			return result;
		}

		public IEnumerable<string> MissingSources
		{
			get { return missingSources.Keys; }
		}
	}
}
