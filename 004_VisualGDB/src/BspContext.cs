/*
 * Builds and holds an embedded project's profile (BSP, MCU and toolchain IDs) and resolves it into
 * a loaded toolchain, configured MCUs, memory maps, build variables and test framework settings
 * for the rest of the project system. The constructor picks the profile from one of four sources
 * in a fixed priority, then loads the toolchain and caches its evaluated configuration. Later
 * calls such as GetConfiguredMcu, GetMemoryMap and AddBuildVariables read that cached state.
 * ResolveMCU does the BSP and MCU lookup and, while the project is loading, falls back to a stub
 * MCU instead of throwing. Profile edits are written to disk by SaveProfileInformation only when
 * the profile was loaded from a file; static helpers check and install packages, build profiles
 * from a configured MCU and convert imported virtual directories.
 */
#pragma warning disable IL2006

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Legacy;
using Dravidor.ProjectSystems.BaseTypes;
using LanlaLix.Logic;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Packages;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Common_GUI.WPF.Property_pages.Embedded;
using VisualGDB.GUI.Portable.Embedded;
using VisualGDB.GUI.Portable.PropertyPages.Embedded;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.TestEngine;
using AdvancedFileConfiguration = GalleRio.AdvancedFileConfiguration;
using VirtualDirRecord = GalleRio.VirtualDirRecord;
using File = System.IO.File;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;
using PackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog.PackageCatalog;

internal partial class BspContext : EmbeddedProject, ISubsystem, INodeProcessor, IDisposable, IMemoryMapSource, ITestFrameworkSource, ManagedSubsystem, ToolchainCreatorOverride
{
	/// <summary>
	/// Read for MainSourceDirectory, MemoryMapOverride, MemoryListSource,
	/// LinkerScriptIncludeSearchPath, ExportAdvancedBuildVariables and ImportedProjectProfile; it
	/// is assigned first in the constructor because MainSourceDirectoryExpression reads it during
	/// profile selection.
	/// </summary>
	public readonly EmbeddedProjectSubsystemSettings ProjectSettings;
	/// <summary>
	/// Set only when the profile is loaded from settings.EmbeddedProfileFile; otherwise null, which
	/// turns SaveProfileInformation into a no-op and leaves the unknown-toolchain message without a
	/// path.
	/// </summary>
	public readonly string profileFilePath;
	/// <summary>
	/// The reference is readonly but its fields are changed by UpdateBspVersion, SetToolchainKey
	/// and SetMcuDefinitionFile.
	/// </summary>
	public readonly EmbeddedProfile Profile;
	/// <summary>
	/// Used by CreateProfileFromConfiguredMcu when the BSP supplies no source folder name.
	/// </summary>
	public const string DefaultBspSourceFolderName = "Device-specific files";
	public const string MbedBspPackageId = "com.dravidor.arm.mbed";
	/// <summary>
	/// Used as the MCU ID of every stub MCU created by CreateStubMCU.
	/// </summary>
	public const string FixToolchainPackageId = "com.dravidor.mcu.tmp.fix-toolchain";

	/// <summary>
	/// Loaded once in the constructor; it can be null only when the context is
	/// ContextFlags.ProjectLoad.
	/// </summary>
	private readonly ManagedToolchain _toolchain;
	/// <summary>
	/// Base directory for the profile file, the main source directory, the memory map override and
	/// the rootDir passed to ResolveMCU.
	/// </summary>
	private string _projectDir;
	/// <summary>
	/// When this is ContextFlags.ProjectLoad, a missing toolchain, BSP or MCU is tolerated (null
	/// toolchain or stub MCU) instead of raising an exception.
	/// </summary>
	private readonly ContextFlags _customizationContext;
	/// <summary>
	/// True only on the branch that creates or generates a profile because no profile file is
	/// configured, including when generation failed and the fallback profile was used.
	/// </summary>
	public readonly bool profileGenerated;
	/// <summary>
	/// Evaluated once with a null argument and a default EvaluationContext2;
	/// GetEvaluatedConfiguration returns it whatever segments it is given.
	/// </summary>
	private readonly ToolchainInfo _materializedToolchain;

	/// <summary>
	/// Profile sources in priority order: QuickDebugProfile as is; the IDE's initial profile or the
	/// imported profile; a profile created or generated from CMake information when no profile file
	/// is set; otherwise the profile file.
	/// </summary>
	public BspContext(ProjectContext4 model, EmbeddedProjectSubsystemSettings settings, ContextFlags customizationContext)
	{
		ProjectSettings = settings;
		_projectDir = model.ProjectDirectory;
		_customizationContext = customizationContext;

		// The quick-debug profile is used without Clone and keeps its own toolchain ID and
		// version.
		if (settings.QuickDebugProfile != null)
			Profile = settings.QuickDebugProfile;
		else if ((Profile = model.IdeInfo?.InitialProfile ?? settings.ImportedProjectProfile) != null)
		{
			// The assignments below target the object returned by Clone, not the one held by
			// IdeInfo or the settings.
			Profile = Profile.Clone();
			// The toolchain chosen in the CMake build settings overrides the profile's; when the
			// build subsystem is not CMake, a default ToolchainKey supplies the ID and version.
			var refs = (model.Configuration.Build as CMakeBuildSubsystemSettings)?.ToolchainID ?? new ToolchainKey();
			Profile.ToolchainID = refs.ID;
			Profile.ToolchainVersion = refs.Version;

			// A translator is looked up only by BSPTranslatorID; if none is registered, the
			// profile is used without an external translator.
			var translator = AppHost.TranslatorEngine.FindProvider(Profile.BSPTranslatorID);
			if (translator != null)
			{
				try
				{
					// Example: MainSourceDirectory "src" becomes "$(ProjectDir)\src", then
					// ".\src", and is combined with the project directory; a null expression
					// resolves to the project directory itself.
					var dir = Path.GetFullPath(Path.Combine(_projectDir, MainSourceDirectoryExpression?.Replace("$(ProjectDir)", ".") ?? "."));
					var translation = translator.AnalyzeImportableDirectory(dir);
					// ExternalBSPTranslator is set only when analysis found a project file;
					// GetMcuDefinitionFile and ResolveMCU then consult it.
					if (translation.ProjectFile != null)
					{
						var ippi = new FilePathInfo(translation.ProjectFile, null);
						Profile.ExternalBSPTranslator = new BspTranslator(translator, ippi, null);
					}
				}
				catch (Exception ex)
				{
					// Failure is only logged; the cloned profile is kept without an external
					// translator.
					Diagnostics2.Log.Error(ex, "failed to load external imported project");
				}
			}
		}
		else if (settings.EmbeddedProfileFile == null)
		{
			// The CMake extension is used only when it is an EmbeddedCMakeExtension with a valid
			// BSPReference.
			if (model.IdeInfo?.CMakeInfo?.Extension is EmbeddedCMakeExtension ext && ext.BSPReference.IsValid)
			{
				try
				{
					Profile = ImportToolsUtilities.CreateProjectProfile(ext.StartupTargetReference, ext.BSPReference, ext.TestFWReference, ext.Resolved);
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to load project profile");
				}
			}

			// Reached when the extension was absent or unusable, or when CreateProjectProfile
			// threw.
			if(this.Profile == null)
			{
				try
				{
					this.Profile = ImportToolsUtilities.GenerateCMakeBasedEmbeddedProfile(this._projectDir, this.MainSourceDirectoryExpression?.Replace("$(ProjectDir)", "."));
				}
				catch(Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to generate CMake-based embedded profile");
					(model as PathSegments)?.ReportLine(ex.Message, ZalmeZa.Building.OutputLineType.Error);
					// Fallback profile: because InPlaceMCU.ID is not null, ResolveMCU takes its
					// in-place branch and targets rootDir combined with ".", so the project can
					// still load.
					this.Profile = new EmbeddedProfile() { BspID = ImportToolsUtilities.UnknownCMakeBSPID, BSPSubdirectory = ".", InPlaceMCU = new MCU { ID = "UNKNOWN" }};
				}
			}

			profileGenerated = true;
			// Same override as in the imported-profile branch: the CMake build settings decide the
			// toolchain for generated profiles.
			var toolchain = (model.Configuration.Build as CMakeBuildSubsystemSettings)?.ToolchainID ?? new ToolchainKey();
			Profile.ToolchainID = toolchain.ID;
			Profile.ToolchainVersion = toolchain.Version;
		}
		else
		{
			// EmbeddedProfileFile is relative to the project directory; this is the only branch
			// that makes SaveProfileInformation write anything.
			profileFilePath = Path.Combine(_projectDir, settings.EmbeddedProfileFile);
			Profile = XmlTools.LoadObject<EmbeddedProfile>(profileFilePath);
		}

		// TryLoadToolchain retries once after a catalog reset if the first lookup returned null.
		_toolchain = TryLoadToolchain(() => AppHost.FrameworkCatalog.Toolchains.CreateToolchainByID(null, model.IdeInfo, new ToolchainKey(Profile.ToolchainID, Profile.ToolchainVersion), ToolchainType.Embedded, _customizationContext));
		// Outside project load an unresolved toolchain is fatal; during load construction
		// continues with a null toolchain.
		if (ToolchainInstance == null && _customizationContext != ContextFlags.ProjectLoad)
			throw new Exception("Unknown toolchain: " + Profile.ToolchainID + ". Check the toolchain reference in " + profileFilePath + ".");

		// Null when no toolchain was loaded.
		_materializedToolchain = ToolchainInstance?.Evaluate(null, default(EvaluationContext2));
	}

	/// <summary>
	/// Runs the loader; if it returns null and the catalog reports HasPropsChanged, resets the host
	/// with Reset2 and runs it exactly once more. Used for both toolchain and BSP lookups.
	/// </summary>
	private static T TryLoadToolchain<T>(Func<T> pfnLoadToolchain)
		where T:class
	{
		var result = pfnLoadToolchain();
		if (result == null && AppHost.FrameworkCatalog.HasPropsChanged)
		{
			AppHost.Reset2();
			result = pfnLoadToolchain();
		}

		return result;
	}

	public virtual void ApplyBspId(ProjectTypeSummary summary)
	{
		summary.BspID = Profile?.BspID;
	}

	public CodeCoverageMode EmbeddedContextTypes => CodeCoverageMode.RealTimeWatchSupport | CodeCoverageMode.CodeCoverageSupport;

	public NonInstrumentableFunctionCollection NonInstrumentableFunctions => default(NonInstrumentableFunctionCollection);

	/// <summary>
	/// Takes the profile's MCUDefinitionFile, or asks the external translator when that is null.
	/// Example: "$$SYS:TOOLCHAIN_ROOT$$\dev.xml" with toolchain directory "C:\tc" becomes
	/// "C:\tc\dev.xml". A remaining relative path not starting with "$(" is combined with the
	/// source directory only for MbedProjectSubsystemSettings projects; otherwise it is returned
	/// relative.
	/// </summary>
	public string GetMcuDefinitionFile(PathSegments context)
	{
		string file = Profile?.MCUDefinitionFile;
		if (file == null)
			file = Profile?.ExternalBSPTranslator?.GetMcuDefinitionFile(Profile.McuID);

		if (file?.StartsWith("$$") == true)
		{
			// Without a toolchain directory the placeholder stays in the returned path.
			string toolchainDir = context.Toolchain?.ToolchainDirectory;
			if (toolchainDir != null)
				file = file.Replace("$$SYS:TOOLCHAIN_ROOT$$", toolchainDir);
		}

		if (file != null && !Path.IsPathRooted(file) && !file.StartsWith("$("))
		{
			if (context.Configuration.Project is VisualGDB.ExternalProjectSubsystems.Embedded.mbed.MbedProjectSubsystemSettings mbedSettings)
				file = Path.Combine(mbedSettings.SourceDirectory, file);
		}

		return file;
	}

	public ManagedToolchain ToolchainInstance => _toolchain;

	public bool SupportsProjectFiles => false;

	public bool IsReadOnlyProject => false;

	public ToolchainInfo GetEvaluatedConfiguration(PathSegments segments)
	{
		return _materializedToolchain;
	}

	/// <summary>
	/// The first argument is ignored; toolSettings that are not EmbeddedFrameworkChanges are passed
	/// on as null, so no toolchain override applies.
	/// </summary>
	public LoadedBSP.ConfiguredMCU LoadConfiguredMcu(PathSegments unused, object toolSettings)
	{
		return GetConfiguredMcu(Profile.McuID, Profile.MCUProperties, toolSettings as EmbeddedFrameworkChanges);
	}

	/// <summary>
	/// The project builds and debugs on this computer (no remote host settings), so the stub runs
	/// here too.
	/// </summary>
	public IRemoteHostingContext GetDefaultConnectionParametersForEmbedded(DebugLaunchContext context) => null;

	/// <summary>
	/// Any exception from the lookup, or a missing BSP, yields null.
	/// </summary>
	public string GetBspDirectory()
	{
		try
		{
			return AppHost.FrameworkCatalog.FindBsp(ToolchainInstance?.BSPToolchain, Profile.BspID, Profile.BspVersion)?.Directory;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Returns builtInFileDir in place of the value when the value contains "${" and the
	/// replacement is non-empty. Example: "${X}" with "ABC" gives "ABC"; "plain" stays "plain";
	/// "${X}" with null or "" stays "${X}".
	/// </summary>
	private static string MaybeReplaceBuiltInProfileDir(string mcuDefinitionFile, string builtInFileDir)
	{
		if (mcuDefinitionFile != null && mcuDefinitionFile.IndexOf("${") != -1 && !string.IsNullOrEmpty(builtInFileDir))
			return builtInFileDir;
		else
			return mcuDefinitionFile;
	}

	/// <summary>
	/// Resolution order: in-place BSP, no toolchain (stub), external translator, BSP from
	/// RelativeBSPPath or the catalog, then the MCU inside that BSP, then its property dictionary.
	/// A null mcuID or dictMCUProperties falls back to the profile's values.
	/// </summary>
	public static LoadedBSP.ConfiguredMCU ResolveMCU(LoadedToolchain eob, string mcuID, EmbeddedProfile profile, string rootDir, PropertyDictionary dictMCUProperties, ContextFlags customizationContext)
	{
		// Placeholder substitution below only has values for ArmToolchainSettings profiles; for
		// others parameters is null and the IDs are used as they stand.
		var parameters = (profile as ArmToolchainSettings)?.ResolvedParameters;

		if (mcuID == null)
			mcuID = profile.McuID;

		var effectiveMcuID = MaybeReplaceBuiltInProfileDir(mcuID, parameters?.Device);

		if (dictMCUProperties == null)
			dictMCUProperties = profile.MCUProperties;

		// In-place target folder: BSPSubdirectory under rootDir when set; otherwise a
		// QuickDebugPresets folder in the cache root when rootDir is null; otherwise rootDir
		// itself.
		if(profile.BspID == "com.visualgdb.bsp.in-place" || profile.InPlaceMCU?.ID != null)
		{
			string targetFolder = null;
			if (!string.IsNullOrEmpty(profile.BSPSubdirectory))
				targetFolder = Path.Combine(rootDir, profile.BSPSubdirectory);
			else if (rootDir == null)
				targetFolder = Path.Combine(AppHost.CacheRoot, @"QuickDebugPresets");
			else
				targetFolder = rootDir;
			// When no InPlaceMCU is stored, an MCU carrying only the profile's McuID is used.
			return BspConfigurator.CreateConfiguredMcu(profile.InPlaceMCU ?? new MCU() { ID = profile.McuID }, eob, dictMCUProperties, targetFolder, profile.MCUMakFile, profile.BspID, profile.OriginatingBSP);
		}

		// Without a toolchain a stub is returned in every context, not only during project load.
		if(eob == null)
			return CreateStubMCU(dictMCUProperties, rootDir, eob);

		var externalTranslator = profile.ExternalBSPTranslator;
		if (externalTranslator != null)
		{
			// The translated MCU replaces any catalog BSP lookup; the BSP ID and version are not
			// consulted on this path.
			return new LoadedBSP.ConfiguredMCU(
				externalTranslator.GetTranslatedMCU(eob),
				PropertyDictionary.ReadPropertyDictionary(dictMCUProperties));
		}

		// BSP ID and version can also be "${...}" placeholders resolved from the solution
		// profile's resolved reference.
		var bspID = MaybeReplaceBuiltInProfileDir(profile.BspID, parameters?.Reference.ID);
		var bspVersion = MaybeReplaceBuiltInProfileDir(profile.BspVersion, parameters?.Reference.Version);

		LoadedBSP bsp = null;
		try
		{
			// A BSP path relative to rootDir is honoured only when the Custom edition is
			// available; otherwise the catalog is searched by ID and version.
			if (profile.RelativeBSPPath != null && EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
				bsp = AppHost.FrameworkCatalog.LoadBspFromPath(eob, Path.Combine(rootDir, profile.RelativeBSPPath));
			else
				bsp = TryLoadToolchain(() => AppHost.FrameworkCatalog.FindBsp(eob, bspID, bspVersion));
		}
		catch (Exception ex)
		{
			// A load failure is only logged and handled as a missing BSP below.
			Diagnostics2.Log.Error(ex, "failed to load BSP");
		}

		// During project load a missing BSP or MCU becomes a stub MCU; in any other context it
		// raises an exception.
		if (bsp == null)
		{
			if (customizationContext == ContextFlags.ProjectLoad)
				return CreateStubMCU(dictMCUProperties, rootDir, eob);
			throw new UnknownBspException(bspID, bspVersion);
		}

		var mcu = bsp.FindMCUByID(effectiveMcuID);
		if (mcu == null)
		{
			if (customizationContext == ContextFlags.ProjectLoad)
				return CreateStubMCU(dictMCUProperties, rootDir, eob);
			throw new Exception("Unknown MCU: " + profile.McuID);
		}

		// With no stored properties the MCU's default configurable values are used, or an empty
		// dictionary when it defines none.
		Dictionary<string, string> configDictionary;
		if (dictMCUProperties == null)
			configDictionary = mcu.ExpandedMCU.ConfigurableProperties?.GetDefaultPropertyValues() ?? new Dictionary<string, string>();
		else
			configDictionary = PropertyDictionary.ReadPropertyDictionary(dictMCUProperties);
		return new LoadedBSP.ConfiguredMCU(mcu, configDictionary);
	}

	/// <summary>
	/// With a BuildConfigurationOverride, that toolchain replaces ToolchainInstance; if it defines
	/// configurable properties, its defaults are merged under the current values. Example: defaults
	/// {A=1, B=2} and current {B=5} give {A=1, B=5}. An external translator override wins only when
	/// it yields an MCU; otherwise ResolveMCU runs with this context's profile and project
	/// directory.
	/// </summary>
	public LoadedBSP.ConfiguredMCU GetConfiguredMcu(string mcuID, PropertyDictionary dictMCUProperties, EmbeddedFrameworkChanges toolSettings, BspTranslator externalTranslatorOverride = null)
	{
		var toolchain = ToolchainInstance;
		if (toolSettings?.BuildConfigurationOverride != null)
		{
			toolchain = toolSettings.BuildConfigurationOverride;
			if (toolchain?.BSPToolchain?.Toolchain?.ConfigurableProperties != null)
			{
				var overrideDict = toolchain.BSPToolchain.Toolchain.ConfigurableProperties.GetDefaultPropertyValues();	//Get defaults first
				if (dictMCUProperties?.Entries != null)
				{
					foreach (var kv in dictMCUProperties.Entries)	//Apply the currently chose properties
						overrideDict[kv.Key] = kv.Value;
				}
				dictMCUProperties = PropertyDictionary.MakePropertyDictionary(overrideDict);
			}
		}
		var externalTranslator = externalTranslatorOverride?.GetTranslatedMCU(toolchain?.BSPToolchain);
		if (externalTranslator != null)
			return new LoadedBSP.ConfiguredMCU(externalTranslator, dictMCUProperties == null ? null : PropertyDictionary.ReadPropertyDictionary(dictMCUProperties));

		return ResolveMCU(toolchain?.BSPToolchain, mcuID, Profile, _projectDir, dictMCUProperties, _customizationContext);
	}

	/// <summary>
	/// Sets the profile's BSP version. Solution profiles (ArmToolchainSettings) are updated through
	/// ImportToolsUtilities and return early, skipping framework expansion, profile saving and the
	/// project property update.
	/// </summary>
	public void UpdateBspVersion(BoardSupportPackage bsp, BuildTarget3 project, bool alsoUpdateFrameworks = false)
	{
		string version = bsp.PackageVersion;
		Profile.BspVersion = version;
		if (Profile is ArmToolchainSettings solutionProfile)
		{
			ImportToolsUtilities.UpdateSolutionProfile(solutionProfile);
			return;
		}

		if (alsoUpdateFrameworks)
		{
			var requiredFrameworks = DataExtensions.ToHashSet(DataExtensions.EnsureNotNull<string>(Profile.ReferencedFrameworks), null);

			bool foundNews;
			// Repeats until a pass adds nothing, so indirect requirements are included. Example:
			// referenced {A}, A requires B, B requires C: pass one adds B, pass two adds C, pass
			// three adds nothing and ends. Only MCU-compatible frameworks matched by ID or ClassID
			// are expanded.
			do
			{
				foundNews = false;
				foreach (var fw in DataExtensions.EnsureNotNull<EmbeddedFramework>(bsp.Frameworks).Where(f => f.IsCompatibleWithMCU(Profile.McuID) && (requiredFrameworks.Contains(f.ID ?? "") || requiredFrameworks.Contains(f.ClassID ?? ""))).ToArray())
				{
					foreach (var req in DataExtensions.EnsureNotNull<string>(fw.RequiredFrameworks))
					{
						if (!requiredFrameworks.Contains(req))
						{
							requiredFrameworks.Add(req);
							Diagnostics2.Log.Info("Recursively referenced " + req + " during project update");
							foundNews = true;
						}
					}
				}
			} while (foundNews);

			// Default values of every referenced framework are added only for keys not already
			// set, so user choices are kept.
			var fwProperties = PropertyDictionary.ReadPropertyDictionary(Profile.FrameworkProperties);
			foreach (var fw in DataExtensions.EnsureNotNull<EmbeddedFramework>(bsp.Frameworks).Where(f => f.IsCompatibleWithMCU(Profile.McuID) && (requiredFrameworks.Contains(f.ID ?? "") || requiredFrameworks.Contains(f.ClassID ?? ""))).ToArray())
				if (fw.ConfigurableProperties != null)
					foreach (var def in fw.ConfigurableProperties.GetDefaultPropertyValues())
						if (!fwProperties.ContainsKey(def.Key))
						{
							fwProperties[def.Key] = def.Value;
							Diagnostics2.Log.Info("Setting " + def.Key + " = " + def.Value + " during project upgrade");
						}
			Profile.FrameworkProperties = PropertyDictionary.MakePropertyDictionary(fwProperties);

			// ReferencedFrameworks is rewritten only when the count differs from the original
			// array length.
			if (requiredFrameworks.Count != (Profile.ReferencedFrameworks?.Length ?? 0))
				Profile.ReferencedFrameworks = requiredFrameworks.ToArray();
		}
		// Does nothing when the profile did not come from a file.
		SaveProfileInformation();
		try
		{
			// Writes BSP_VERSION to the first IVCConfiguration only; if there is none, First
			// throws and the error is logged with the project left unsaved.
			project.Configurations.Select(d => d.Configuration).OfType<IVCConfiguration>().First().SetCustomPropertyValue("EmbeddedGeneral", "BSP_VERSION", version);
			project.Save();
		}
		catch(Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to update BSP reference version");
		}
	}

	/// <summary>
	/// Builds an MCU whose ID is FixToolchainPackageId; with no toolchain, a placeholder toolchain
	/// sourced from rootDir with BinaryDirectory "bin" is created so BspConfigurator has one to
	/// use.
	/// </summary>
	private static LoadedBSP.ConfiguredMCU CreateStubMCU(PropertyDictionary dictMCUProperties, string rootDir, LoadedToolchain toolchain)
	{
		var mcu = new MCU() { ID = FixToolchainPackageId };
		if (toolchain == null)
			toolchain = new LoadedToolchain(new ToolchainSource.Other(rootDir), new Toolchain() { BinaryDirectory = "bin" }, false);
		return BspConfigurator.CreateConfiguredMcu(mcu, toolchain, dictMCUProperties, rootDir, null, null, null);
	}

	/// <summary>
	/// Example: "src" becomes "$(ProjectDir)\src"; values starting with "$" or rooted paths such as
	/// "C:\src" are returned unchanged, and null stays null.
	/// </summary>
	public string MainSourceDirectoryExpression
	{
		get
		{
			var s = ProjectSettings.MainSourceDirectory;
			if (s != null && !s.StartsWith("$") && !Path.IsPathRooted(s))
				s = @"$(ProjectDir)\" + s;
			return s;
		}
	}
	public string RemoteHostUnused => null;

	public ToolchainType TargetPlatform => ToolchainType.Embedded;

	public void Dispose()
	{
	}

	public ZalmeZa.Commands.RemoteHostSettings RemoteHostSettings => null;
	public ZalmeZa.Commands.RemoteHostSettings SecondaryRemoteHostSettings => null;

	/// <summary>
	/// Editions without embedded support get an error dialog and an OperationCanceledException
	/// instead of an editor.
	/// </summary>
	public ProcessorBase CreateProjectEditor(PathSegments config)
	{
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Embedded, false))
		{
			Dialogs2.ShowError("Your edition of VisualGDB does not support embedded projects.");
			throw new OperationCanceledException();
		}
		return new ProcessSubsystem();
	}

	public void OnBuildSettingsChanged(ZalmeZa.Commands.RemoteHostSettings remoteTargetSettings, BuildEnvironment buildEnvironment, VisualGDBProjectHelpers.SourceDirMapping sourceDirMapping, VisualGDBPropertySheet[] settings)
	{
	}

	public void OnPrepare(TestFrameworkSettings testFramework, VisualGDBProjectHelpers.SourceDirMapping sourceDirMapping)
	{
	}

	public void TryGetFlag(BuildEnvironment config, bool reset, out bool pathsChanged)
	{
		pathsChanged = false;
	}

	/// <summary>
	/// The three general embedded pages are always added after PropertyPageGuard's pages; the
	/// component, external memory and test framework pages need the Custom edition, and the
	/// component page also needs a synthesized toolchain.
	/// </summary>
	public void Process(PropertyPageList r)
	{
		PropertyPageGuard.AddPages(r);
		r.Add(new EmbeddedProjectPropertyPage.Stub());
		r.Add(new EmbeddedFrameworksPropertyPage.Stub());
		r.Add(new EmbeddedConfigurationFilesPage.Stub());
		if(BspManager.IsKeilSynthesized(r.Context.Toolchain) && EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
		    r.Add(new KeilComponentsPropertyPage.Stub());

		if(EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			r.Add(new ExternalMemoryListPage.Stub());

		if(EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			r.Add(new TestFrameworkPropertyPage.Stub());
	}

	/// <summary>
	/// Strips the BSP directory prefix, ignoring case. Example: BSP directory "C:\bsp" and file
	/// "C:\bsp\dev\x.xml" give Substring(7) = "dev\x.xml". Paths outside the BSP directory are
	/// returned unchanged.
	/// </summary>
	public static string GetRelativeMcuDefinitionFile(LoadedBSP.LoadedMCU mcu)
	{
		if (mcu == null)
			return null;
		var r = mcu.MCUDefinitionFile;
		if (r != null && r.StartsWith(mcu.BSP.Directory, System.StringComparison.InvariantCultureIgnoreCase))
			r = r.Substring(mcu.BSP.Directory.Length + 1).TrimStart('\\');
		return r;
	}

	/// <summary>
	/// Copies IDs, versions and property dictionaries from the configured MCU into a new profile
	/// and stores the MCU definition file relative to the BSP.
	/// </summary>
	public static EmbeddedProfile CreateProfileFromConfiguredMcu(
		LoadedBSP.ConfiguredMCU mcu, 
		string[] referencedFrameworks, 
		Dictionary<string, string> frameworkProperties,
		ProjectBuildInfo testFramework)
	{
		var eprofile = new EmbeddedProfile
		{
			BspID = mcu.BSP.BSP.PackageID,
			BspVersion = mcu.BSP.BSP.PackageVersion,
			McuID = mcu.ExpandedMCU.ID,
			ToolchainID = mcu.BSP.Toolchain.Toolchain.ToolchainID,
			ToolchainVersion = mcu.BSP.Toolchain.Toolchain.GCCVersion,
			MCUDefinitionFile = GetRelativeMcuDefinitionFile(mcu.MCU),
			MCUProperties = PropertyDictionary.MakePropertyDictionary(mcu.Configuration),
			BSPSourceFolderName = mcu.BSP.BSP.BSPSourceFolderName,
			MCUMakFile = mcu.BSP.BSP.GeneratedMakFileName,
			ReferencedFrameworks = referencedFrameworks,
			FrameworkProperties = PropertyDictionary.MakePropertyDictionary(frameworkProperties),
			TestFrameworkID = testFramework?.TestFrameworkID,
			TestFrameworkProperties = PropertyDictionary.MakePropertyDictionary(testFramework?.TestFrameworkProperties),
		};

		ApplyKeilCpuSettings(mcu, eprofile);

		if(string.IsNullOrEmpty(eprofile.BSPSourceFolderName))
			eprofile.BSPSourceFolderName = DefaultBspSourceFolderName;

		// In-place BSPs keep the expanded MCU in the profile so ResolveMCU can rebuild it later
		// through its in-place branch.
		if (mcu.BSP.BSP.PackageID == "com.visualgdb.bsp.in-place")
			eprofile.InPlaceMCU = mcu.ExpandedMCU;
		return eprofile;
	}

	/// <summary>
	/// Looks up the MCU's CPU type in KnownDataFiles.KeilCPUTypes, splits its ClangFlags on spaces,
	/// takes the first "-mcpu=" flag and keeps the part after '='. Example: "-mthumb
	/// -mcpu=cortex-m4" gives "cortex-m4". When the MCU has no CPU type, ARMClangProcessor is left
	/// untouched.
	/// </summary>
	public static void ApplyKeilCpuSettings(LoadedBSP.ConfiguredMCU mcu, EmbeddedProfile eprofile)
	{
		var keilCPUType = mcu.ExpandedMCU?.KeilExtension?.CPUType;
		if(keilCPUType != null)
		{
			eprofile.ARMClangProcessor = KeyValueSplitter.ExtractValue(KnownDataFiles.KeilCPUTypes.Value?.FirstOrDefault(c => c.ID == keilCPUType)?.ClangFlags?.Split(' ')
				?.FirstOrDefault(c => c.StartsWith("-mcpu=")), '=', null);
		}
	}

	public void ConfigureToolchainTarget(PathSegments segments, ProjectConfiguration.ToolchainSelectionHolder holder, ToolchainKey key, LoadedToolchain toolchain)
	{
		holder.CreateController(new ToolchainFilter(ToolchainType.Embedded, toolchain), ToolchainSelectionDefaults.FromKey(key));
	}

	public IEnumerable<LaunchConfiguration> GetEmptyItems(PathSegments segments)
	{
		return null;
	}

	/// <summary>
	/// Checks the template's toolchain, BSP, debug method and framework packages; frameworks are
	/// checked only by package ID here, since frameworkIDs is passed as null.
	/// </summary>
	public static bool CheckTemplateRequirements(EmbeddedUserProjectTemplate template)
	{
		string toolchainID = template.Profile?.ToolchainID;
		string bspID = template.Profile.BspID;
		string bspVersion = template.Profile.BspVersion;
		string debugPackageID = template.DebugMethodPackageID;
		string debugMethodID = template.DebugSettings?.DebugMethod.ID;

		return EnsurePackagesInstalled(toolchainID, bspID, bspVersion, debugPackageID, debugMethodID, template.ReferencedEFPs, null, "this template");
	}

	/// <summary>
	/// The toolchain is handled first, on its own, because the BSP lookup needs it. Missing BSP,
	/// debug, framework-package and framework-ID packages are then collected into one list with one
	/// prompt. Declining either prompt throws OperationCanceledException. Returns true only if
	/// something was installed.
	/// </summary>
	public static bool EnsurePackagesInstalled(string toolchainID, string bspID, string bspVersion, string debugPackageID, string debugMethodID, string[] frameworkPackageIDs, string[] frameworkIDs, string description)
	{
		var catalog = new PackageCatalog();
		bool installed = false;

		if (!string.IsNullOrEmpty(toolchainID) && AppHost.FrameworkCatalog.Toolchains.FindToolchain(toolchainID) == null)
		{
			var toolchainPackage = catalog.Find<DownloadablePackageCatalog.ToolchainSummary>(toolchainID);
			if (!Dialogs2.AskYesNo(string.Format("The {0} toolchain required for this template is missing. Download it?", toolchainID)))
				throw new OperationCanceledException();

			ToolchainInstallationControl.RunModal(TempFileCleaner.OwnerWindow, toolchainPackage);
			// Resets the host so the catalog sees the new toolchain before the lookup below.
			AppHost.Reset2();
			installed = true;
		}

		// Looked up again after a possible install; a toolchain that is still missing is fatal.
		LoadedToolchain toolchain = AppHost.FrameworkCatalog.Toolchains.FindToolchain(toolchainID);
		if (!string.IsNullOrEmpty(toolchainID) && toolchain == null)
			throw new Exception("Missing toolchain: " + toolchainID);

		var missingPackages = new List<DownloadablePackageCatalog.PackageSummary>();
		LoadedBSP bsp = AppHost.FrameworkCatalog.FindBsp(toolchain, bspID, bspVersion);
		if (!string.IsNullOrEmpty(bspID) && bsp == null)
		{
			// A BSP absent from the package catalog is skipped without an error.
			var bspPackage = catalog.FindVersion<DownloadablePackageCatalog.BSPSummary>(bspID, bspVersion);
			if (bspPackage != null)
				missingPackages.Add(bspPackage);
		}

		if (!string.IsNullOrEmpty(debugMethodID) && !AppHost.FrameworkCatalog.HasDebugMethod(debugMethodID))
		{
			if (!string.IsNullOrEmpty(debugPackageID))
			{
				var debugPackage = catalog.Find<DownloadablePackageCatalog.EDPSummary>(debugPackageID);
				if (debugPackage != null)
					missingPackages.Add(debugPackage);
			}
			else
			{
				// Without a package ID, the first non-old package listing the debug method is
				// chosen.
				var debugPackage = catalog.FindMatching<DownloadablePackageCatalog.EDPSummary>(p => !p.IsOldVersion && p.Methods.FirstOrDefault(m => m.ID == debugMethodID) != null, true);
				if (debugPackage != null)
					missingPackages.Add(debugPackage);
			}
		}

		foreach (var packageID in DataExtensions.EnsureNotNull<string>(frameworkPackageIDs))
		{
			if (!AppHost.FrameworkCatalog.HasEmbeddedFramework(packageID))
			{
				var frameworkPackage = catalog.Find<DownloadablePackageCatalog.EFPSummary>(packageID);
				if (frameworkPackage != null)
					missingPackages.Add(frameworkPackage);
			}
		}

		if (!DataExtensions.IsNullOrEmpty<string>(frameworkIDs))
		{
			var installedFrameworks = DataExtensions.ToHashSet(DataExtensions.WhereNotNull(AppHost.FrameworkCatalog.EmbeddedFrameworkPackages.SelectMany(p => DataExtensions.EnsureNotNull<EmbeddedFramework>(p.Frameworks).Select(f => f.ID))), null);
			// A framework ID counts as present if any installed framework package provides it or
			// the BSP ships it under its ClassID or ID.
			var bspFrameworks = DataExtensions.ToHashSet(DataExtensions.WhereNotNull(DataExtensions.EnsureNotNull<EmbeddedFramework>(bsp != null ? bsp.BSP?.Frameworks : null).Select(f => f.ClassID ?? f.ID)), null);

			foreach (var frameworkID in DataExtensions.EnsureNotNull<string>(frameworkIDs))
			{
				if (!installedFrameworks.Contains(frameworkID) && !bspFrameworks.Contains(frameworkID))
				{
					var frameworkPackage = catalog.FindMatching<DownloadablePackageCatalog.EFPSummary>(p => p.Frameworks?.FirstOrDefault(f => f.ID == frameworkID) != null, true);
					if (frameworkPackage != null)
						missingPackages.Add(frameworkPackage);
				}
			}
		}

		if (missingPackages.Count > 0)
		{
			// Each entry is a tab plus the package description, with the version in parentheses
			// for old versions.
			string packageList = string.Join("\r\n", DataExtensions.ArraySelect<DownloadablePackageCatalog.PackageSummary, string>(missingPackages, p => "\t" + p.PackageDescription + (p.IsOldVersion ? " (" + p.PackageVersion + ")" : "")));
			if (!Dialogs2.AskYesNo("The following packages referenced by " + description + " are missing:\r\n" + packageList + "\r\nDownload them automatically?"))
				throw new OperationCanceledException();

			PackageInstaller.InstallPackages(ArrayComparer.ToListCopy<PackageInstaller.PackageInstallJob>(ArrayComparer.SelectLazy<DownloadablePackageCatalog.PackageSummary, PackageInstaller.PackageInstallJob>(missingPackages, p => p.ToInstallationJob(null))), false);
			// Resets the host so the newly installed packages are visible to later lookups.
			AppHost.Reset2();
			installed = true;
		}

		return installed;
	}

	/// <summary>
	/// Converts an imported directory tree recursively, splitting files into header and source
	/// records that carry per-file configurations.
	/// </summary>
	public static VirtualDirRecord ConvertVirtualDirectory(ImportedExternalProject.VirtualDirectory dir)
	{
		var result = new VirtualDirRecord { ShortName = dir.Name };
		foreach (var file in DataExtensions.EnsureNotNull<ImportedExternalProject.ImportedFile>(dir.Files))
		{
			if (file.IsHeader)
				result.HeaderFiles.Add(new VirtualDirRecord.FileRecord(file.FullPath) { AdditionalConfiguration = CreateFileConfiguration(file) });
			else
				result.SourceFiles.Add(new VirtualDirRecord.FileRecord(file.FullPath) { AdditionalConfiguration = CreateFileConfiguration(file) });
		}

		foreach (var subdir in DataExtensions.EnsureNotNull<ImportedExternalProject.VirtualDirectory>(dir.Subdirectories))
			result.Subdirs.Add(ConvertVirtualDirectory(subdir));

		return result;
	}

	/// <summary>
	/// Example: ObjectFilePath "obj\a.o" becomes "$(IntDir)obj\a.o"; each configuration that
	/// excludes the file adds an ExcludedFromBuild setting for that configuration name. Returns
	/// null while Settings is still null, so untouched files carry no configuration.
	/// </summary>
	private static AdvancedFileConfiguration CreateFileConfiguration(ImportedExternalProject.ImportedFile file)
	{
		var configuration = new AdvancedFileConfiguration();
		if (!DataExtensions.IsNullOrEmpty(file.ObjectFilePath))
			configuration.AddSetting("ObjectFileName", "$(IntDir)" + file.ObjectFilePath, null);

		foreach (var fileConfiguration in DataExtensions.EnsureNotNull<ImportedExternalProject.FileConfiguration>(file.Configurations))
		{
			if (fileConfiguration.IsExcludedFromBuild)
				configuration.AddSetting("ExcludedFromBuild", "true", fileConfiguration.ConfigurationName);
		}

		if (configuration.Settings == null)
			return null;
		return configuration;
	}

	/// <summary>
	/// Persistence depends on the profile source: a profile file is saved directly, a solution
	/// profile is committed to the open BspCMakeProject, and an imported profile is updated both
	/// here and in that project's settings before saving.
	/// </summary>
	public bool SetMcuDefinitionFile(PathSegments configData, string mcuFileName, bool ApplyBSP)
	{
		if (Profile != null)
		{
			// With ApplyBSP set, the profile's MCUDefinitionFile is not changed by this call.
			if (!ApplyBSP)
				Profile.MCUDefinitionFile = mcuFileName;

			if (profileFilePath != null)
				SaveProfileInformation();
			else if (Profile is ArmToolchainSettings)
			{
				if (AppHost.ActionRunner.ActiveSession.FindProject(configData.ProjectSettings.SavedFileName)?.GetExposedObject() is BspCMakeProject proj)
				{
					// Example: "$(ProjectDir)\dev.xml" becomes "dev.xml".
					Profile.MCUDefinitionFile = Profile.MCUDefinitionFile.Replace("$(ProjectDir)", "").TrimStart('\\', '/');	//Paths must be relative to the project root
					proj.ProjectView.CommitEmbeddedProfile(Profile, null);
				}
			}
			else
			{
				var importedProject = ProjectSettings.ImportedProjectProfile;
				if (importedProject != null)
				{
					importedProject.MCUDefinitionFile = mcuFileName;
					var target = AppHost.ActionRunner.ActiveSession.FindProject(configData.ProjectSettings.SavedFileName);
					if (target?.GetExposedObject() is BspCMakeProject proj)
					{
						var settings = proj.ProjectSettings.Project as EmbeddedProjectSubsystemSettings;
						if (settings?.ImportedProjectProfile != null)
							settings.ImportedProjectProfile.MCUDefinitionFile = mcuFileName;
						target.Save();
					}
				}
			}

			// Returns true whenever a profile exists, even if no matching project was found to
			// persist the change.
			return true;
		}

		return false;
	}

	/// <summary>
	/// Memory map priority: the override file, then the linker script, then the MCU definition plus
	/// the profile's extra memories. A failing override or linker script is logged and the next
	/// source is tried.
	/// </summary>
	public AdvancedMemoryMap GetMemoryMap(LoadedBSP.ConfiguredMCU mcu, LinkerScriptInfo linkerScript, PathSegments context)
	{
		if(ProjectSettings.MemoryMapOverride != null)
		{
			string filePath = Path.Combine(_projectDir, context.BuildEnv.ExpandVariables(ProjectSettings.MemoryMapOverride));
			try
			{
				if (!File.Exists(filePath))
					throw new FileNotFoundException("Missing " + filePath);

				return XmlTools.LoadObject<AdvancedMemoryMap>(filePath);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to load custom memory list file");
			}
		}

		// Equivalent to: the source is LinkerScript or the MCU has no memory layout, and the
		// linker script is valid.
		if(!(ProjectSettings.MemoryListSource != EmbeddedMemoryListSource.LinkerScript && mcu.HasMemoryLayout) && linkerScript.IsValid)
		{
			// Outside the Custom edition the linker script is used only when the MCU has no memory
			// layout of its own.
			if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) || !mcu.HasMemoryLayout)
			{
				try
				{
					if (!File.Exists(linkerScript.Path))
						throw new FileNotFoundException("Missing " + linkerScript);

					return LinkerScriptMemoryMap.Load(linkerScript.Path, context.ConvertLinkerScriptIncludePathToList(ProjectSettings.LinkerScriptIncludeSearchPath));
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to load the embedded memory list from the linker script file");
				}
			}
		}

		if (mcu == null)
			return null;

		var definition = mcu.ExpandedMCU;
		if (definition == null)
			return null;
		var baseMap = definition.GetEffectiveMemoryMap();
		if (baseMap == null)
			return null;

		// The profile's extra memories are appended to the MCU's effective map.
		return baseMap.Concat(Profile.ExtraMemories?.Select(m=>m.ToMCUMemory()));
	}

	/// <summary>
	/// Each framework is keyed by ID and, when present, by ClassID; a later framework with the same
	/// key overwrites an earlier one.
	/// </summary>
	public static Dictionary<string, EmbeddedFramework> BuildLookupMap(IEnumerable<EmbeddedFramework> supportedFrameworks)
	{
		var result = new Dictionary<string, EmbeddedFramework>();

		foreach (var fw in supportedFrameworks)
		{
			result[fw.ID] = fw;
			if (fw.ClassID != null)
				result[fw.ClassID] = fw;
		}

		return result;
	}

	/// <summary>
	/// TOOLCHAIN_ROOT is set whenever the toolchain has a location; the MCU and BSP variables need
	/// ExportAdvancedBuildVariables and a full MCU resolution, which can throw outside project
	/// load.
	/// </summary>
	public void AddBuildVariables(BuildEnvironment remote)
	{
		if (ToolchainInstance?.Location != null)
			remote.SetVariableValue("TOOLCHAIN_ROOT", ToolchainInstance.Location);
		if (ProjectSettings.ExportAdvancedBuildVariables)
		{
			var props = GetConfiguredMcu(Profile.McuID, Profile.MCUProperties, null);
			remote.SetVariableValue("MCU_ID", props.ExpandedMCU.ID);
			remote.SetVariableValue("BSP_ROOT", props.BSP?.Directory ?? "");
			remote.SetVariableValue("BSP_ID", props.BSP?.BSP?.PackageID ?? "");
			remote.SetVariableValue("BSP_VERSION", props.BSP?.BSP?.PackageVersion ?? "");
		}
	}

	/// <summary>
	/// ID precedence: the definition's ID, then the build info's, then the profile's. Outside the
	/// Custom edition only a definition's ID is used. Properties come from the build info when
	/// given, else from the profile.
	/// </summary>
	public TestFrameworkSettings CreateTestFramework(PathSegments segments, object settings, TestFrameworkDefinition definition)
	{
		ProjectBuildInfo buildInfo = (settings as EmbeddedFrameworkChanges)?.BuildInfo;
		string configuredID;
		if (buildInfo != null)
			configuredID = buildInfo.TestFrameworkID;
		else
			configuredID = Profile?.TestFrameworkID;

		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			configuredID = null;

		string frameworkID = definition?.ID ?? configuredID;
		if (frameworkID == null)
			return null;

		var framework = AppHost.FindTestFramework(frameworkID, out string frameworkDir);
		if (framework == null)
			return null;

		var result = new TestFrameworkSettings { Definition = framework, Directory = frameworkDir };
		if (buildInfo != null)
			result.Properties = buildInfo.TestFrameworkProperties;
		else
			result.Properties = PropertyDictionary.ReadPropertyDictionary(Profile.TestFrameworkProperties);

		result.Configuration = TestFrameworkSettings.CreateConfiguration(framework, ToolchainType.Embedded);
		return result;
	}

	/// <summary>
	/// BSP_VERSION is written only when known, so an existing value is kept; a null subdirectory or
	/// relative BSP path is written as an empty string.
	/// </summary>
	internal void ApplyBspProperties(IVCConfiguration configuration, EmbeddedProfile profile = null)
	{
		var effectiveProfile = profile ?? Profile;
		configuration.SetCustomPropertyValue("EmbeddedGeneral", "BSP_ID", effectiveProfile.BspID);
		if (effectiveProfile.BspVersion != null)
			configuration.SetCustomPropertyValue("EmbeddedGeneral", "BSP_VERSION", effectiveProfile.BspVersion);
		configuration.SetCustomPropertyValue("EmbeddedGeneral", "InPlaceBSPSubdir", effectiveProfile.BSPSubdirectory ?? "");
		configuration.SetCustomPropertyValue("EmbeddedGeneral", "RelativeBSPPath", effectiveProfile.RelativeBSPPath ?? "");
	}

	public ToolchainKey ToolchainKey => new ToolchainKey(Profile.ToolchainID, Profile.ToolchainVersion);

	/// <summary>
	/// Changes the profile's toolchain and saves it; nothing is written when there is no profile
	/// file.
	/// </summary>
	public void SetToolchainKey(ToolchainKey key)
	{
		Profile.ToolchainID = key.ID;
		Profile.ToolchainVersion = key.Version;
		SaveProfileInformation();
	}

	/// <summary>
	/// The active session is notified with the path before the profile is written.
	/// </summary>
	public void SaveProfileInformation()
	{
		if (profileFilePath == null)
			return;

		AppHost.ActionRunner.ActiveSession?.OnBeforeSavingProfile(profileFilePath);
		XmlTools.SaveObject(Profile, profileFilePath);
	}

	public IEnumerable<ProjectTarget2> GetEmptyDescriptors(PathSegments segments)
	{
		return null;
	}

	public bool IsUpdateRequired => false;

	/// <summary>
	/// A BuildConfigurationOverride in cgExtension takes the place of the loaded toolchain.
	/// </summary>
	public ITemplateProvider CreateProjectInstance(PathSegments sourceProvider, object cgExtension)
	{
		var toolchain = ((cgExtension as EmbeddedFrameworkChanges)?.BuildConfigurationOverride ?? ToolchainInstance);
		return new LicenseDataBlock(sourceProvider, profileFilePath, Profile, toolchain, this, cgExtension as EmbeddedFrameworkChanges);
	}

	public ToolchainType GetToolchainType(PathSegments provider, BuildSubsystemBase buildSubsystem)
	{
		return ToolchainType.Embedded;
	}

	/// <summary>
	/// Raised by ResolveMCU when the BSP cannot be found outside project load; carries the
	/// requested BSP ID.
	/// </summary>
	public class UnknownBspException : Exception
	{
		public readonly string BSPID;
		public UnknownBspException(string id, string version) : base("Unknown BSP: " + id) { BSPID = id; }
	}
}
