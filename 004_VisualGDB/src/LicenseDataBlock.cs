using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using CppProjectEngine.Reconstructed;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// The project subsystem of one configuration of an embedded project (BspContext.CreateProjectInstance):
/// the device of the project's profile with its BSP, configured with the changes still pending on
/// the property pages, the frameworks the project references, and the toolchain it builds with.
/// The pages change the profile through it (EmbeddedFrameworkTool), and applying the pending
/// changes saves the profile.
/// </summary>
internal class LicenseDataBlock : ITemplateProvider, EmbeddedFrameworkTool
{
	readonly PathSegments _Context;
	readonly BspContext _Project;
	readonly EmbeddedProfile _Profile;
	readonly EmbeddedFrameworkChanges _PendingChanges;
	LoadedBSP.ConfiguredMCU _Mcu;

	/// <summary>
	/// The file of the profile; null when the profile is not kept in a file of its own.
	/// </summary>
	public readonly string ProfileFilePath;

	/// <summary>
	/// The toolchain of the configuration: the one chosen on the pages, else the project's.
	/// </summary>
	public readonly ManagedToolchain Toolchain;

	public LicenseDataBlock(PathSegments context, string profileFilePath, EmbeddedProfile profile, ManagedToolchain toolchain, BspContext project, EmbeddedFrameworkChanges pendingChanges)
	{
		_Context = context;
		ProfileFilePath = profileFilePath;
		_Profile = profile;
		Toolchain = toolchain;
		_Project = project;
		_PendingChanges = pendingChanges;
	}

	/// <summary>
	/// Resolved on first use, as the project subsystem resolves it (a missing BSP or device gives a
	/// stand-in device while the project loads, an exception otherwise).
	/// </summary>
	public LoadedBSP.ConfiguredMCU Mcu => _Mcu ?? (_Mcu = _Project.GetConfiguredMcu(_Profile.McuID, _PendingChanges?.MCUConfiguration ?? _Profile.MCUProperties, _PendingChanges));

	public LoadedBSP.LoadedMCU ConfiguredMCU => Mcu?.MCU;

	public Dictionary<string, string> MCUConfiguration => Mcu?.Configuration;

	/// <summary>
	/// The $$...$$ variables of the configured device (its BSP's system variables, the package
	/// folders and the device's property values), which the settings of a project imported from
	/// another tool are expanded with.
	/// </summary>
	public Dictionary<string, string> GlobalExecutableMacros => Mcu?.BuildSystemDictionary(AppHost.FrameworkCatalog.Directories) ?? new Dictionary<string, string>();

	/// <summary>
	/// The frameworks as the pages left them, else as the profile references them.
	/// </summary>
	public ConfiguredFrameworkSet FrameworkSettings => _PendingChanges?.Configuration ?? new ConfiguredFrameworkSet { IDs = _Profile.ReferencedFrameworks, Config = _Profile.FrameworkProperties };

	/// <summary>
	/// The BSP and framework descriptions that the embedded profile references list no editable
	/// configuration headers (a framework's GeneratedConfigurationFiles are regenerated from its
	/// property values), so there are none, as for EmbeddedMemoryContext.
	/// </summary>
	public IEnumerable<ConfigurationFileTemplate> GetConfigurationFiles() => null;

	/// <summary>
	/// Puts the changed frameworks, device property values, test framework and toolchain into the
	/// profile; the profile file is written when the changes are applied (ApplyState).
	/// </summary>
	public void ApplyProjectConfigurationChanges(EmbeddedFrameworkChanges changes, object context)
	{
		if (changes.Configuration != null)
		{
			_Profile.ReferencedFrameworks = changes.Configuration.IDs;
			_Profile.FrameworkProperties = changes.Configuration.Config;
		}

		if (changes.MCUConfiguration != null)
			_Profile.MCUProperties = changes.MCUConfiguration;

		if (changes.BuildInfo != null)
		{
			_Profile.TestFrameworkID = changes.BuildInfo.TestFrameworkID;
			_Profile.TestFrameworkProperties = PropertyDictionary.MakePropertyDictionary(changes.BuildInfo.TestFrameworkProperties);
		}

		if (changes.BuildConfigurationOverride != null)
		{
			_Profile.ToolchainID = changes.BuildConfigurationOverride.Key.ID;
			_Profile.ToolchainVersion = changes.BuildConfigurationOverride.Key.Version;
		}
	}

	public object CreateState()
	{
		return new EmbeddedFrameworkChanges { Configuration = FrameworkSettings };
	}

	public void ApplyState(BuildManager manager, object state)
	{
		var changes = state as EmbeddedFrameworkChanges;
		if (changes == null)
			return;
		ApplyProjectConfigurationChanges(changes, manager);
		_Project.SaveProfileInformation();
	}

	public RawGCCSpecs ReadGccSpecs(ConfigureOptions options)
	{
		return BspContext.RunToolchainTest(options, null, Mcu).RawSpecs;
	}

	/// <summary>
	/// A template that makes the same project again: the profile (with the toolchain the
	/// configuration builds with), the debug settings with the package of their debug method, and
	/// the framework packages that the referenced frameworks come from.
	/// </summary>
	public UserProjectTemplate CreateProjectTemplate(BuildConfig config, BuildSettingsProvider buildSubsystem, TemplateOptions debugSubsystem)
	{
		var profile = _Profile.Clone();
		if (Toolchain != null)
		{
			profile.ToolchainID = Toolchain.Key.ID;
			profile.ToolchainVersion = Toolchain.Key.Version;
		}

		var debugSettings = ((ProjectContext4)_Context).Configuration.Debug as EmbeddedDebugSubsystemSettings;
		string methodID = debugSettings?.DebugMethod.ID;
		var frameworkIDs = profile.ReferencedFrameworks ?? new string[0];

		return new EmbeddedUserProjectTemplate
		{
			Profile = profile,
			DebugSettings = debugSettings,
			DebugMethodPackageID = methodID == null ? null : AppHost.FrameworkCatalog.EnumerateDebugPackages()
				.FirstOrDefault(p => p.Package.SupportedDebugMethods?.Any(m => m.ID == methodID) == true)?.Package.PackageID,
			ReferencedEFPs = AppHost.FrameworkCatalog.EmbeddedFrameworkPackages
				.Where(p => p.Frameworks?.Any(f => frameworkIDs.Contains(f.ID) || (f.ClassID != null && frameworkIDs.Contains(f.ClassID))) == true)
				.Select(p => p.PackageID).Distinct().ToArray(),
			BuildSettings = buildSubsystem?.CreateBuildSettings(config, debugSubsystem),
			RootVirtualFolder = config.Target == null ? null : ToVirtualSourceDir(config.Target.VCProject?.RootPseudofolder, Path.GetDirectoryName(config.Target.ProjectFilePath)),
		};
	}

	/// <summary>
	/// The project's Solution Explorer folders as a template keeps them: file paths relative to
	/// the project directory.
	/// </summary>
	static VirtualSourceDir ToVirtualSourceDir(IProjectFolder folder, string projectDir)
	{
		if (folder == null)
			return null;
		return new VirtualSourceDir
		{
			Name = folder.Name,
			Files = (folder.Files ?? new IProjectFile[0]).Select(f => NativePath.GetRelativePath2(projectDir, f.FullPath, false)).ToArray(),
			Subdirs = (folder.Subfolders ?? new IProjectFolder[0]).Select(s => ToVirtualSourceDir(s, projectDir)).ToArray(),
		};
	}

	/// <summary>
	/// Makes the BSP of the configuration a stand-alone one kept with the project
	/// (EmbeddedProjectEditor.ConvertToStandaloneProject, after the edition check): the BSP's files
	/// are copied into the project's bspSubdirectory, or with copyFiles false stay where they are and
	/// are only referenced. An MSBuild project's profile gets the in-place BSP (its device kept in the
	/// profile, the BSP it was made from remembered) and the VC configuration, where given, its BSP
	/// properties; a CMake project's BSP target gets the folder as its explicit path.
	/// </summary>
	public void h1(IVCConfiguration configuration, bool copyFiles, string bspSubdirectory, BspCMakeProject project)
	{
		var mcu = Mcu;
		var bsp = mcu?.BSP ?? throw new Exception("The BSP of this configuration is not loaded");
		if (string.IsNullOrEmpty(bsp.Directory))
			throw new Exception("Invalid BSP directory");

		string projectDir = project != null ? project.ProjectLocation.Path : ((ProjectContext4)_Context).ProjectDirectory;
		string dir = bsp.Directory;
		if (copyFiles)
		{
			dir = Path.GetFullPath(Path.Combine(projectDir, bspSubdirectory));
			Directory.CreateDirectory(dir);
			string source = bsp.Directory;
			AppHost.RunWithProgress(() => Cleaner.CopyDirectoryTree(source, dir, null), "Copying BSP", "Copying BSP...", false, null);
		}

		string relativeDir = NativePath.GetRelativePath2(projectDir, dir, false);
		_Profile.OriginatingBSP = bsp.OriginatingBSP ?? bsp.BSP?.PackageID;

		if (project != null)
		{
			_Profile.RelativeBSPPath = relativeDir;
			(project.EditManager as EmbeddedProjectEditor ?? throw new Exception("The project has no embedded editor")).CommitEmbeddedProfile(_Profile);
			return;
		}

		_Profile.BspID = BspConfigurator.DefaultBspId;
		_Profile.BspVersion = null;
		_Profile.RelativeBSPPath = null;
		_Profile.BSPSubdirectory = relativeDir;
		_Profile.InPlaceMCU = mcu.ExpandedMCU;
		if (configuration != null)
			_Project.ApplyBspProperties(configuration, _Profile);
		_Project.SaveProfileInformation();
	}

	public void Dispose()
	{
	}
}
