/*
 * Reads compiler and linker flags and exportable MSBuild properties from a VC project
 * configuration, and writes settings objects back into one. ApplyState is the main write path: it
 * finds the configuration named by the build manager, or the active one, and applies each part of
 * the settings object only when that part is set. The parts are toolchain, flags, property list,
 * flag entries, test framework files, remote host, user variables and build options. Flag lists
 * are stored as semicolon-separated MSBuild values. Reading drops empty items and "%(...)"
 * inherited references, while replacing appends such a reference. ApplyConfigurationSettings uses
 * a ConfigurationUpdater and must run UpdateConfiguration before UpdateRemoteBuild, looking the
 * configuration up again if the project was saved in between.
 */
using System;
using System.Collections.Generic;
using Dravidor;
using Dravidor.ProjectSystems;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using System.IO;
using MeldeTia;
using System.Windows;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Interfaces.Plugins;
using BSPEngine;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using CppProjectEngine.Reconstructed;

class MSBuildSubsystem : ProjectSubsystemBase, BuildSettingsProvider, IBuildSettingsProvider, IDisposable, IProjectConfigurator
{
	protected MSBuildSettings Settings;
	/// <summary>
	/// Supplies the imported-project check for HasBuildHost and the test framework, build host and
	/// test subdirectory that ApplyState passes to WriteTestFrameworkFiles.
	/// </summary>
	protected readonly PathSegments ProjectContext;
	private readonly MSBuildSubsystemSettings DirectSettings;
	private readonly ToolchainSettingsStore _sst;
	public const string TestFrameworkPropsFile = "TestFramework.props";
	private const string UserVariablePropertyListFile = "UserVariablePropertyListFile";
	public const string RemoteBuildHostProperty = "RemoteBuildHost";
	public const string TestFrameworkMakeFile = "TestFramework.mak";

	public MSBuildSubsystem(PathSegments descriptor, ToolchainSettingsStore supportType, MSBuildSubsystemSettings pi, MSBuildSettings of)
	{
		ProjectContext = descriptor;
		Settings = of;
		DirectSettings = pi;
		_sst = supportType;
	}

	public void Dispose()
	{
	}

	public virtual bool HasBuildHost => ProjectContext.OriginalImportedProject != null;
	public bool SupportsExport => false;
	public ManagedToolchain Toolchain => Settings?.Manager;
	public virtual RawGCCSpecs ReadGccSpecs(ITemplateProvider specsInProject) => ReadGccSpecsForDefinition(specsInProject, null);
	/// <summary>
	/// Always returns null, so ReadGccSpecs, which delegates here, also yields null.
	/// </summary>
	public RawGCCSpecs ReadGccSpecsForDefinition(ITemplateProvider specsInProject, ToolchainDefinition nearlyMatchingOfficialToolchain) => null;
	public virtual CompilerInfo GetCompilerInfo() => null;
	public virtual object CreateState() => new MSBuildSettings();

	/// <summary>
	/// Returns the Ld/LinkerScript value of the selected configuration. It returns null when no
	/// configuration matches, when the value is empty, or when any exception is thrown during the
	/// lookup.
	/// </summary>
	public string GetLinkerScript(BuildManager config)
	{
		try
		{
			var activeConfiguration = config.Target.ActiveConfiguration;
			// An explicitly set manager Configuration takes precedence; the target's active
			// configuration is used only when it is null.
			var vc = config.Target.VCProject.Configurations.FirstOrDefault(z => z.NameIncludingPlatform == (config.Configuration ?? activeConfiguration));
			if (vc == null)
				return null;
			var ld = vc.GetCustomPropertyValue("Ld", "LinkerScript", false);
			if (!string.IsNullOrEmpty(ld))
				return ld;
		}
		catch
		{ }
		return null;
	}

	public void ApplyState(BuildManager manager, object settingsObject)
	{
		var settings = SettingsCaster.Cast<MSBuildSettings>(settingsObject);
		var activeConfiguration = manager.Target.ActiveConfiguration;
		var config = manager.Target.VCProject.Configurations.FirstOrDefault(z => z.NameIncludingPlatform == (manager.Configuration ?? activeConfiguration));
		// Unlike GetLinkerScript, a missing configuration is fatal here because nothing below can
		// be applied without it.
		if (config == null)
			throw new Exception("Failed to obtain a project configuration object for " + manager.Target.ProjectFilePath);

		if (settings.Manager != null)
		{
			ApplyConfigurationSettings(manager.Target, config, settings.Manager, manager.Context.GetCommandRunner(manager.Context.BuildHost, false), manager.Context.BuildHost, manager.Context.BuildEnv);
			// For a LicenseDataBlock build subsystem, the toolchain is also applied to every other
			// configuration with the same platform name, so they all end up with the same
			// toolchain key.
			if ((manager.Context as ProjectConfiguration)?.BuildSubsystem is LicenseDataBlock)
			{
				foreach (var otherConfig in manager.Target.VCProject.Configurations)
				{
					if (otherConfig.PlatformName == config.PlatformName && otherConfig.Name != config.Name)
						ApplyConfigurationSettings(manager.Target, otherConfig, settings.Manager, manager.Context.GetCommandRunner(manager.Context.BuildHost, false), manager.Context.BuildHost, manager.Context.BuildEnv);
				}
			}
		}

		if (settings.Flags != null)
			WriteToolFlags(config, settings.Flags, MergeMode.Replace);

		if (settings.PropertyList != null)
		{
			// Loads the configuration's current property list, lets the settings list update it,
			// then saves the result back into the same configuration.
			var list = MSBuildPropertyList.Load(config, true);
			if (settings.PropertyList != null)
				list = settings.PropertyList.Update(list);
			list.Save(config);
		}

		if (settings.MSBuildFlags != null)
		{
			foreach (var entry in settings.MSBuildFlags)
			{
				// Off writes Directory as the whole value. On appends it to the current value, so
				// existing "a" plus Directory "b" gives "a;b", and an empty current value gives
				// just "b". Any other state throws.
				switch (entry.Settings)
				{
					case ToggleState.Off:
						config.SetCustomPropertyValue(entry.Name, entry.Path, entry.Directory);
						break;
					case ToggleState.On:
						string value = config.GetCustomPropertyValue(entry.Name, entry.Path, false);
						if (value == "")
							value = entry.Directory;
						else
							value = value + ";" + entry.Directory;
						config.SetCustomPropertyValue(entry.Name, entry.Path, value);
						break;
					default:
						throw new Exception("Invalid MSBuild flag update mode");
				}
			}
		}

		if (settings.BuildInfo != null)
		{
			manager.SetBuildInfo(settings.BuildInfo);
			// The test framework files take their inputs from ProjectContext, not from the
			// settings object; BuildInfo only decides whether they are rewritten.
			WriteTestFrameworkFiles(ProjectContext.TestFramework, manager.Target.ProjectFilePath, config, ProjectContext.BuildHost, ProjectContext.ProjectSettings?.TestFrameworkSubdirectory);
		}

		if (settings.DefaultRemoteHostSettings != null)
		{
			// An invalid host yields "", which is stored as is; an alias transport yields "alias:"
			// plus the host name.
			string hostName = GetRemoteHostName(settings.DefaultRemoteHostSettings);
			config.SetCustomPropertyValue("ConfigurationGeneral", RemoteBuildHostProperty, hostName);
		}

		if (settings.LocalBuild != null)
			config.SetCustomPropertyValue("LocalBuild", "GenerateBuildScript", settings.LocalBuild.GenerateBuildScript.ToString().ToLower());

		if (settings.UserVariables != null)
		{
			string propsFile = config.GetCustomPropertyValue("ConfigurationGeneral", UserVariablePropertyListFile, true);
			// When no user-variable props file is configured, the default path is stored and then
			// read back through the same call, so both branches get the value the same way.
			if (string.IsNullOrEmpty(propsFile))
			{
				config.SetCustomPropertyValue("ConfigurationGeneral", UserVariablePropertyListFile, "$(ProjectDir)$(ProjectName)-user.props");
				propsFile = config.GetCustomPropertyValue("ConfigurationGeneral", UserVariablePropertyListFile, true);
			}
			// Path.Combine resolves a relative value against the project directory, and returns
			// the value unchanged if it is already rooted.
			propsFile = Path.Combine(Path.GetDirectoryName(manager.Target.ProjectFilePath), propsFile);
			string contents = computeUserPropertiesFileContents(settings.UserVariables);
			// The file is rewritten only when missing or different, so an unchanged variable set
			// leaves the file's timestamp alone.
			if (!File.Exists(propsFile) || File.ReadAllText(propsFile) != contents)
				File.WriteAllText(propsFile, contents);
		}

		if (settings.FlattenObjectDirectories.HasValue)
			config.SetCustomPropertyValue("ConfigurationGeneral", "PreserveSubdirectoriesForObjectFiles", settings.FlattenObjectDirectories.Value ? "false" : "true");

		if (settings.UseNinja.HasValue)
			config.SetCustomPropertyValue("RemoteBuild", "RemoteBuildTool", settings.UseNinja.Value ? "Ninja" : "Make");
	}

	/// <summary>
	/// Builds an MSBuild props file with one property per variable whose value is the $$VGDB:Name$$
	/// placeholder. For example, a variable "SDK" becomes &lt;SDK&gt;$$VGDB:SDK$$&lt;/SDK&gt;. An
	/// empty array yields an empty PropertyGroup.
	/// </summary>
	private string computeUserPropertiesFileContents(VisualGDBProjectHelpers.BuildVariable[] vars)
	{
		var result = new StringBuilder();
		result.AppendLine("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");
		result.AppendLine("<!-- This file maps VisualGDB-level variables to MSBuild variables. The $$VGDB:VariableName$$ syntax will be passed 'as is' to VisualGDB, so that it can expand them based on the current user's settings. -->");
		result.AppendLine("\t<PropertyGroup>");
		foreach (var v in vars)
			result.AppendLine("\t\t<" + v.Name + ">$$VGDB:" + v.Name + "$$</" + v.Name + ">");
		result.AppendLine("\t</PropertyGroup>");
		result.AppendLine("</Project>");
		return result.ToString();
	}

	/// <summary>
	/// Points the configuration at $(ProjectDir)TestFramework.props and regenerates that file next
	/// to the project. When the test configuration is null, the file holds only a comment.
	/// </summary>
	public static void WriteTestFrameworkFiles(TestFrameworkSettings projectTestConfig, string vcxprojPath, IVCConfiguration config, RemoteHostSettings rhs, string prefixedTestDir)
	{
		var testProps = Path.Combine(Path.GetDirectoryName(vcxprojPath), TestFrameworkPropsFile);
		config.SetCustomPropertyValue("ConfigurationGeneral", "TestFrameworkPropertyListFile", "$(ProjectDir)TestFramework.props");
		// A non-null context means the unit tests run in a WSL distribution, and include paths are
		// translated to Linux form below.
		var unittestContext = AppHost.WslDistributions.GetExecutionContext(rhs, HostKinds.PlatformKind.UnitTest);

		using (var writer = new PropsFileWriter(testProps, new string[0]))
		{
			if (projectTestConfig?.Configuration == null)
				writer.WriteComments(new[] { "Unit tests were disabled for this project via VisualGDB Project Properties" });
			else
			{
				var vars = AppHost.GetVariables(AppHost.VariableScope.System);
				writer.BeginPropertyGroup();
				// For example, a TESTFW_BASE value "X" and a definition ID "Y" give "X/Y". This
				// same string is later replaced in include paths for remote hosts.
				var frameworkPath = vars["SYS:TESTFW_BASE"] + "/" + projectTestConfig.Definition.ID;
				writer.SetProperty("TestFrameworkPath", frameworkPath);
				writer.SetProperty("TestFrameworkSubdirectory", prefixedTestDir);
				writer.EndPropertyGroup();
				var flags = new ToolFlags();
				if (projectTestConfig.Configuration.AdditionalIncludeDirs != null)
				{
					var dirs = projectTestConfig.GetIncludeDirs(vars);
					// There are three cases. With a WSL context, each path is converted, keeping
					// the original when conversion returns null. With a valid remote host, the
					// framework path prefix is swapped for the remote test subdirectory, which
					// must be non-null. Otherwise the paths are used unchanged.
					if (unittestContext != null)
						dirs = dirs.Select(d => unittestContext.WindowsToLinuxPath(d) ?? d);
					else if (RemoteHostSettings.IsValid(rhs))
					{
						if (prefixedTestDir == null)
							throw new Exception("Internal error: test framework subdir undefined");
						dirs = dirs.Select(d => d.Replace(frameworkPath, prefixedTestDir));
					}
					flags.IncludeDirectories = dirs.ToArray();
				}
				if (projectTestConfig.Configuration.AdditionalPreprocessorMacros != null)
					flags.PreprocessorMacros = projectTestConfig.Configuration.AdditionalPreprocessorMacros.Select(d => VariableHelper.ExpandVariables(d, vars, projectTestConfig.VariableDefaults)).ToArray();
				if (projectTestConfig.Configuration.AdditionalLibraries != null)
					flags.AdditionalLibraries = projectTestConfig.Configuration.AdditionalLibraries.Select(d => VariableHelper.ExpandVariables(d, vars, projectTestConfig.VariableDefaults)).ToArray();
				writer.WriteToolFlags(flags);
			}
		}
	}

	public static string GetRemoteHostName(RemoteHostSettings settings) => ResolveRemoteHostName(settings, settings);
	/// <summary>
	/// Validity is checked on the overriding settings, but alias transport is checked on the
	/// original ones, so an alias project keeps its "alias:" name even when overridden. Otherwise
	/// the resolved host Id of the overriding settings is used.
	/// </summary>
	public static string ResolveRemoteHostName(RemoteHostSettings originalProjectSettings, RemoteHostSettings overridenSettings)
	{
		if (!RemoteHostSettings.IsValid(overridenSettings))
			return "";
		if (originalProjectSettings != null && originalProjectSettings.Transport == TransportType.Alias)
			return "alias:" + originalProjectSettings.HostName;
		else
			return HostResolver.Describe(overridenSettings).Id;
	}

	public static void ApplyConfigurationSettings(BuildTarget3 project, IVCConfiguration config, ManagedToolchain km, CommandRunner2 additionalVariableValues, RemoteHostSettings hostSettings, BuildEnvironment environment)
	{
		// Both optional features are off here, so ninja selection and linker-optimization
		// disabling never come from this path.
		var updater = new ConfigurationUpdater(km, additionalVariableValues, hostSettings, environment, false, false);
		bool resetSolutionSpecificFiles = false;
		updater.UpdateConfiguration(project, config, ref resetSolutionSpecificFiles);
		// When UpdateConfiguration changed the remote host property, the project is saved and the
		// configuration is looked up again by name, so UpdateRemoteBuild works on the object from
		// the saved project.
		if (resetSolutionSpecificFiles)
		{
			var cfg = config.NameIncludingPlatform;
			project.Save();
			config = project.VCProject.Configurations.FirstOrDefault(c => c.NameIncludingPlatform == cfg);
		}
		updater.UpdateRemoteBuild(project, config);
	}

	public void ApplySubsystemSettings(string projectFile, string configuration, BuildSubsystemSettingsBase settings)
	{
	}

	public BuildState GetDefaultBuildState() => default(BuildState);

	/// <summary>
	/// For example, "a;;b;%(ClCompile.AdditionalIncludeDirectories)" gives ["a","b"], because empty
	/// items and inherited references are removed.
	/// </summary>
	private static string[] SplitMSBuildList(string value) => value.Split(';').Where(s => s != "" && !s.StartsWith("%(")).ToArray();

	/// <summary>
	/// Exports the active configuration into a template. GNUTargetType picks the project type, and
	/// any other value leaves ProjectType at its default.
	/// </summary>
	public virtual BuildSettingsTemplate CreateBuildSettings(BuildConfig dataset, TemplateOptions _)
	{
		var result = new MSBuildSettingsTemplate();
		var activeConfiguration = dataset.Target.ActiveConfiguration;
		var vcp = dataset.Target.VCProject;
		var cfg = vcp.Configurations.FirstOrDefault(i => i.NameIncludingPlatform == activeConfiguration);
		if (cfg == null)
			throw new Exception("Failed to get the active configuration object");
		var linkerTarget = cfg.GetCustomPropertyValue("ConfigurationGeneral", "GNUTargetType", true);
		switch (linkerTarget)
		{
			case "Application":
				result.ProjectType = ProjectTargetType.Executable;
				break;
			case "StaticLibrary":
				result.ProjectType = ProjectTargetType.StaticLibrary;
				break;
			case "DynamicLibrary":
				result.ProjectType = ProjectTargetType.SharedLibrary;
				break;
		}

		// For each exportable rule, copies only non-empty property values. A failing property is
		// logged and skipped, a rule with no values is dropped, and Rules stays unset if nothing
		// remains.
		var allRules = KnownDataFiles.ExportableMSBuildSettings.Load();
		if (allRules != null)
		{
			var rules = new List<MSBuildRule>();
			foreach (var r in allRules.Rules)
			{
				var props = new List<MSBuildProperty>();
				foreach (var p in r.Properties)
				{
					try
					{
						var val = cfg.GetCustomPropertyValue(r.Name, p.Name, false);
						if (!val.IsNullOrEmpty())
							props.Add(new MSBuildProperty() { Name = p.Name, Value = val });
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "failed to extract " + r.Name + "/" + p.Name);
					}
				}
				if (props.Count > 0)
					rules.Add(new MSBuildRule() { Name = r.Name, Properties = props.ToArray() });
			}

			if (rules.Count > 0)
				result.Rules = rules.ToArray();
		}

		result.Flags = ProjectValidator.NormalizePaths(ReadToolFlags(cfg));

		return result;
	}

	/// <summary>
	/// Reading mirrors WriteToolFlags: for non-GCC toolchain subtypes, library directories and
	/// names come back as empty arrays rather than being read.
	/// </summary>
	public static ToolFlags ReadToolFlags(IVCConfiguration cfg)
	{
		var isGcc = IsGccConfiguration(cfg);
		return new ToolFlags()
		{
			IncludeDirectories = SplitMSBuildList(cfg.GetCustomPropertyValue("Gcc", "AdditionalIncludeDirectories", false)),
			PreprocessorMacros = SplitMSBuildList(cfg.GetCustomPropertyValue("Gcc", "PreprocessorDefinitions", false)),
			AdditionalLinkerInputs = SplitMSBuildList(cfg.GetCustomPropertyValue("Ld", "AdditionalLinkerInputs", false)),
			AdditionalLibraryDirectories = isGcc ? SplitMSBuildList(cfg.GetCustomPropertyValue("Ld", "LibrarySearchDirectories", false)) : new string[0],
			AdditionalLibraries = isGcc ? SplitMSBuildList(cfg.GetCustomPropertyValue("Ld", "AdditionalLibraryNames", false)) : new string[0],
			LinkerScript = cfg.GetCustomPropertyValue("Ld", "LinkerScript", false),
		};
	}

	internal static void MergeMSBuildProperty(IVCConfiguration config, string type, string enm, string name, string[] value, MergeMode mode)
	{
		// A null or empty value leaves the property untouched in Merge and Clear modes; in Replace
		// mode it becomes an empty list.
		if (value == null || value.Length == 0)
			if (mode != MergeMode.Replace)
				return;
		if (value == null)
			value = new string[0];
		var str = string.Join(";", value);
		var originalValue = config.GetCustomPropertyValue(type, name, false);
		// Merge onto an existing value gives, for example, "x" plus ["a"] = "x;a", with no
		// inherited reference added. All other cases give, for example, ["a","b"] =
		// "a;b;%(ClCompile.AdditionalIncludeDirectories)", or ";%(...)" when empty. Clear with
		// values behaves like Replace.
		if (mode == MergeMode.Merge && !string.IsNullOrEmpty(originalValue))
			str = originalValue + ";" + str;
		else
			str = str + ";%(" + enm + "." + name + ")";
		config.SetCustomPropertyValue(type, name, str);
	}

	public static ToolchainSubtype GetToolchainSubtype(IVCConfiguration storedProject)
	{
		// An unrecognized or empty GNUToolchainSubtype maps to the enum's default value.
		switch (storedProject.ExpandMacros("$(GNUToolchainSubtype)"))
		{
			case "armcc":
				return ToolchainSubtype.ARMCC;
			case "armclang":
				return ToolchainSubtype.ARMClang;
			case "iar":
				return ToolchainSubtype.IAR;
			case "cxstm8":
				return ToolchainSubtype.CXSTM8;
			default:
				return default(ToolchainSubtype);
		}
	}

	/// <summary>
	/// Only the four listed subtypes count as non-GCC; every other value, including the default, is
	/// treated as GCC.
	/// </summary>
	public static bool IsGccSubtype(ToolchainSubtype subtype)
	{
		switch (subtype)
		{
			case ToolchainSubtype.ARMCC:
			case ToolchainSubtype.ARMClang:
			case ToolchainSubtype.IAR:
			case ToolchainSubtype.CXSTM8:
				return false;

			default:
				return true;
		}
	}

	public static bool IsGccConfiguration(IVCConfiguration storedProject) => IsGccSubtype(GetToolchainSubtype(storedProject));

	public static void WriteToolFlags(IVCConfiguration storedProject, ToolFlags detectedFlags, MergeMode customUpdateMode)
	{
		bool isArmGCC = IsGccConfiguration(storedProject);
		MergeMSBuildProperty(storedProject, "Gcc", "ClCompile", "AdditionalIncludeDirectories", detectedFlags.IncludeDirectories, customUpdateMode);
		MergeMSBuildProperty(storedProject, "Gcc", "ClCompile", "PreprocessorDefinitions", detectedFlags.PreprocessorMacros, customUpdateMode);
		MergeMSBuildProperty(storedProject, "Ld", "Link", "AdditionalLinkerInputs", detectedFlags.AdditionalLinkerInputs, customUpdateMode);
		if (isArmGCC)
		{
			MergeMSBuildProperty(storedProject, "Ld", "Link", "LibrarySearchDirectories", detectedFlags.AdditionalLibraryDirectories, customUpdateMode);
			MergeMSBuildProperty(storedProject, "Ld", "Link", "AdditionalLibraryNames", detectedFlags.AdditionalLibraries, customUpdateMode);
		}

		// The linker script is written when one is given or the mode is not Merge, and a null
		// script then clears the property to "".
		if (!string.IsNullOrEmpty(detectedFlags.LinkerScript) || customUpdateMode != MergeMode.Merge)
			storedProject.SetCustomPropertyValue("Ld", "LinkerScript", detectedFlags.LinkerScript ?? "");
	}

	public bool SupportsManagedToolchain => true;

	public void AddBuildFlagValues(IEnumerable<string> orderedSourceFiles, ref object payloadObj)
	{
		// A payload that is not an MSBuildSettings is replaced by a new one, discarding its old
		// content.
		if (!(payloadObj is MSBuildSettings))
			payloadObj = new MSBuildSettings();
		(payloadObj as MSBuildSettings).PropertyList = new MSBuildPropertyList() { IncludeDirectories = orderedSourceFiles.ToArray() }.Update((payloadObj as MSBuildSettings).PropertyList);
	}

	public void AddBuildFlags(BuildFlagDefinition update, string cfg, ref object payloadObj)
	{
		// Build flags can only be added when their MSBuild-specific form is known; otherwise this
		// throws before touching the payload.
		if (update.SolutionSpecificFlags == null)
			throw new Exception("Cannot to add build flags to the project without knowing MSBuild equivalents");
		if (!(payloadObj is MSBuildSettings))
			payloadObj = new MSBuildSettings();
		(payloadObj as MSBuildSettings).MSBuildFlags = LoadedBSP.Combine((payloadObj as MSBuildSettings).MSBuildFlags, update.SolutionSpecificFlags);
	}

	public ConfigurationExport GetToolFlagsInfo() => throw new NotSupportedException("Cannot convert an existing MSBuild configuration to MSBuild");

	internal void SetRemoteHostSettings(ProjectConfiguration mk, RemoteHostSettings rhs)
	{
		// Creates the state when absent. If an existing state is of another type, the method
		// returns without storing anything.
		if (mk.Settings.Second == null)
			mk.Settings.Second = CreateState();
		var ds = mk.Settings.Second as MSBuildSettings;
		if (ds == null)
			return;
		// A null argument is stored as an empty RemoteHostSettings rather than null.
		ds.DefaultRemoteHostSettings = rhs ?? new RemoteHostSettings();
	}

	public LinkerFlagsSnapshot GetLinkerFlags(BuildTarget3 vcp, string entityToBuild)
	{
		// The lookup runs through AppHost.Invoke. The active configuration string is parsed and
		// matched against the descriptors, and a missing match throws.
		return AppHost.Invoke(() =>
		{
			var configurationId = ConfigurationIdentifier.Parse(vcp.ActiveConfiguration);
			var descriptor = vcp.Configurations.FirstOrDefault(d => ConfigurationIdentifier.Matches(d.Config, configurationId));
			var cfg = descriptor?.Configuration;
			if (cfg == null)
				throw new Exception("Failed to obtain active configuration");
			var flags = ReadToolFlags(cfg);
			string label = descriptor.Name;
			// An empty descriptor name becomes a null Label.
			if (string.IsNullOrEmpty(label))
				label = null;
			return new LinkerFlagsSnapshot
			{
				LibraryDirectories = flags?.AdditionalLibraryDirectories,
				Libraries = flags?.AdditionalLibraries,
				LinkerInputs = flags?.AdditionalLinkerInputs,
				Label = label,
			};
		});
	}

	/// <summary>
	/// Holds the toolchain, command runner, host settings and build environment needed to bring one
	/// configuration in line with a managed toolchain. RenameTarget and ResetOptimization are
	/// optional extra steps set by the caller before UpdateConfiguration runs.
	/// </summary>
	public class ConfigurationUpdater
	{
		readonly ManagedToolchain _toolchain;
		readonly CommandRunner2 _variableValues;
		readonly RemoteHostSettings _rhs;
		readonly BuildEnvironment _loadedBSP;
		readonly bool _disableLinkerOptimizations;
		readonly bool _useNinja;
		public bool RenameTarget;
		public bool ResetOptimization;

		public ConfigurationUpdater(ManagedToolchain km, CommandRunner2 variableValues, RemoteHostSettings rhs, BuildEnvironment loadedBSP, bool disableLinkerOptimizations = false, bool useNinja = false)
		{
			_toolchain = km;
			_variableValues = variableValues;
			_loadedBSP = loadedBSP;
			_disableLinkerOptimizations = disableLinkerOptimizations;
			_useNinja = useNinja;
			_rhs = rhs;
		}

		public virtual void UpdateConfiguration(BuildTarget3 project, IVCConfiguration config, ref bool resetSolutionSpecificFiles)
		{
			var cfg1 = config.GetCustomPropertyValue("ConfigurationGeneral", RemoteBuildHostProperty, true);
			var cfg2 = MSBuildSubsystem.ResolveRemoteHostName(_rhs, _variableValues.HostSettings);
			// A change in the resolved remote host is reported through resetSolutionSpecificFiles,
			// so the caller saves the project and looks the configuration up again.
			if (cfg1 != cfg2)
			{
				config.SetCustomPropertyValue("ConfigurationGeneral", RemoteBuildHostProperty, cfg2);
				resetSolutionSpecificFiles = true;
			}
			ProjectSynchronizer.SynchronizeToolchain(_toolchain, _variableValues, _loadedBSP, false);
			// The toolchain is synchronized before its key is stored in the configuration.
			ToolchainSettingsStore.ApplyToolchainKey(config, _toolchain.Key);
			if (_disableLinkerOptimizations)
			{
				config.SetCustomPropertyValue("Ld", "UseLinkerGroups", "false");
				config.SetCustomPropertyValue("Ld", "AutoRPATH", "false");
				config.SetCustomPropertyValue("Ld", "RemoveUnusedSections", "false");
			}
			if (ResetOptimization)
			{
				try
				{
					// Only "O0" is raised to "Og"; other optimization levels are left alone, and a
					// failure is logged instead of aborting the update.
					if (config.GetCustomPropertyValue("Gcc", "Optimization", true) == "O0")
						config.SetCustomPropertyValue("Gcc", "Optimization", "Og");
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "Failed to set optimization flags");
				}
			}
			if (RenameTarget)
			{
				try
				{
					config.SetCustomPropertyValue("ConfigurationGeneral", "TargetName", "$(ProjectName).exe");
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "Failed to update extension");
				}
			}
		}

		public virtual void UpdateRemoteBuild(BuildTarget3 xprj, IVCConfiguration config)
		{
			// Remote-build properties are written only for non-local command runners; local builds
			// leave them unchanged.
			if (!_variableValues.IsLocal)
			{
				// Without host settings, the toolchain is evaluated with the default transport
				// type.
				var toolchainInfo = _toolchain.Evaluate(null, new EvaluationContext2(_variableValues.HostSettings?.Transport ?? default(ZalmeZa.Commands.TransportType)));
				string compilerPath = toolchainInfo.GetToolPath(KnownToolchainTool.GCC, false);
				// Clang is detected from the GCC tool path suffix: "/usr/bin/clang++" gives Clang,
				// while "arm-none-eabi-gcc" or a null path gives GCC.
				bool isClang = compilerPath != null && (compilerPath.EndsWith("clang") || compilerPath.EndsWith("clang++"));
				string prefix = toolchainInfo.GetDetectedPrefix().Prefix;
				config.SetCustomPropertyValue("RemoteBuild", "GNUToolchainPrefix", prefix ?? "");
				config.SetCustomPropertyValue("RemoteBuild", "GNUCompilerType", isClang ? "Clang" : "GCC");
				if (_useNinja)
					config.SetCustomPropertyValue("RemoteBuild", "RemoteBuildTool", "Ninja");
			}
		}
	}

	/// <summary>
	/// Controls how MergeMSBuildProperty and WriteToolFlags combine new values with stored ones.
	/// Only Merge keeps existing content; Clear differs from Replace only by leaving properties
	/// untouched when given no values.
	/// </summary>
	public enum MergeMode
	{
		Merge = 0,
		Replace = 1,
		Clear = 2,
	}
}
