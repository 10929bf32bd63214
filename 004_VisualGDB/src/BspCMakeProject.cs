/*
 * Adds embedded BSP handling to a CMake project. After each CMake model load, UpdateTargetModel
 * makes two passes over the targets. The first pass gives each target a state object chosen by its
 * build-rule definition name and filled from CMake cache keys. The second pass links frameworks to
 * their BSP and test-framework targets, loads framework definitions and collects resource headers.
 * Most other members (tree node creation in NodeFactory, debug-info filling, display paths,
 * editability checks and the copy-to-executable operation) read those State values. The nested
 * BspCache lives as long as the project, so loaded BSPs, translators and framework definitions are
 * reused across reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using GardaTec.Dialogs;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.CMakeClient;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;
using VisualGDB.GUI.Portable.Embedded.Dialogs;



internal class BspCMakeProject : CMakeProject
{
    /// <summary>
    /// Sends build output to an action runner. Lines with a parsed command are logged as commands;
    /// any other line becomes a Warning when isWarning is set and an Error otherwise, so no line is
    /// logged as plain output.
    /// </summary>
    private class OutputLogger : IOutputLogger
	{
		private readonly ActionRunnerBase output;

		public OutputLogger(ActionRunnerBase output) { this.output = output; }

        public void WriteOutput(string line, bool isWarning = false, CommandLineAction fullyParsedLine = null)
        {
			if (fullyParsedLine != null)
				output.LogCommand(line, fullyParsedLine);
			else
                output.LogMessage(line, isWarning ? OutputLineType.Warning : OutputLineType.Error, null);
        }
    }

    /// <summary>
    /// Created once per project and never replaced, so its dictionaries keep results from every
    /// UpdateTargetModel call made on this instance.
    /// </summary>
    private readonly BspCache bspCache;

    public BspCMakeProject(CMakeProjectService host, VisualGDBProjectSettings2 settings) : base(host, settings)
    {
        bspCache = new BspCache();
        // Makes the embedded-aware NodeFactory below create the tree items for this project.
        SourceFileSettings = new NodeFactory();
    }

    protected override CMakeEditManager CreateTargetTracker() { return new EmbeddedProjectEditor(this); }

    /// <summary>
    /// The cast holds only because CreateTargetTracker returns an EmbeddedProjectEditor, which
    /// becomes EditManager.
    /// </summary>
    public EmbeddedProjectEditor ProjectView { get { return (EmbeddedProjectEditor)EditManager; } }

    /// <summary>
    /// Pairs a project with a BSP alias. The default value, returned by FindBspAlias when nothing
    /// matches, has a null project and alias, so ToString and RootDirectory both return null for
    /// it.
    /// </summary>
    public struct BspAliasHandle
	{
		private readonly BspCMakeProject project;
		private readonly string alias;

		public BspAliasHandle(BspCMakeProject project, string alias) { this.project = project; this.alias = alias; }

        public override string ToString()
        {
            return alias;
        }

        public string RootDirectory
        {
            get
            {
                // A null project (default handle) or a project without a CMake cache yields a null
                // root rather than an exception.
                IArtifactSource cache = project?.CMakeCache;
                if (cache == null)
                    return null;
                return KeyNameExtensions.ComposeUnderscoredKey(cache, alias, "ROOT");
            }
        }
	}

	/// <summary>
	/// Looks up the target's BSP_ALIAS cache entry by the raw CMake target name. A missing target,
	/// raw model, name or cache entry gives the empty default handle.
	/// </summary>
	public BspAliasHandle FindBspAlias(ProjectModel2.ProjectTarget target)
	{
		string n = target?.RawModel?.name;
		if (n == null) return new BspAliasHandle();
		string e = KeyNameExtensions.ComposeKey(CMakeCache, n, "BSP_ALIAS");
		if (e == null)
			return new BspAliasHandle();
		return new BspAliasHandle(this, e);
	}

	/// <summary>
	/// Adds a simulation platform chosen in a dialog; a null result means the user cancelled. Any
	/// failure, including a duplicate platform name or missing CMake build settings, is shown as an
	/// error dialog instead of being thrown to the caller.
	/// </summary>
	public void AddSimulationPlatform()
	{
		try
		{
			var n = AddSimulationPlatformWindow.Run(ProjectSettings.Configurations.IsNullOrEmpty());
			if (n == null)
				return;
			List<VisualGDBConfiguration> cfg = ProjectSettings.Configurations ?? new List<VisualGDBConfiguration>();
			// Names are compared with ==, so "Sim" and "sim" count as different platforms.
			if (cfg.FirstOrDefault(o => o.PlatformName == n.PlatformName) != null)
				throw new Exception("'" + n.PlatformName + "' already exists.");
			List<string> renames = new List<string>(), removals = new List<string>();
			string mainPlatformName;
			// With no configurations, the implicit default one is first written out. If the user
			// picked a different main name, e.g. "Embedded", the solution is told to remove
			// DefaultConfigurationName and add "Embedded", alongside the new platform.
			if (cfg.Count == 0)
			{
				mainPlatformName = DefaultConfigurationName;
				if (n.NewMainPlatformName != null && n.NewMainPlatformName != DefaultConfigurationName)
				{
					mainPlatformName = n.NewMainPlatformName;
					removals.Add(DefaultConfigurationName);
					renames.Add(n.NewMainPlatformName);
				}
				cfg.Add(new VisualGDBConfiguration() { PlatformName = mainPlatformName });
			}
			// The toolchain ID is set on the result of Clone, not on Context.ProjectSettings.Build
			// itself, and that result is used only as the new platform's build override.
			CMakeBuildSubsystemSettings build = (Context.ProjectSettings.Build as CMakeBuildSubsystemSettings)?.Clone();
			if (build == null)
				throw new Exception("Failed to load CMake build settings");
			build.ToolchainID = n.Toolchain.Key;
			// The debug override launches whichever CMake target is selected, with its arguments
			// and launch directory, through the $(SelectedCMakeTarget...) variables.
			cfg.Add(new VisualGDBConfiguration()
			{
					PlatformName = n.PlatformName,
					ProjectSettingsOverride = new WindowsProjectSubsystemSettings(),
					BuildSettingsOverride = build,
					DebugSettingsOverride = new LocalDebugSubsystemSettings() { LaunchGDBSettings = new VisualGDBProjectHelpers.GDBLaunchParametersNewInstance() { DebuggedProgram = "$(SelectedCMakeTarget)", ProgramArguments = "$(SelectedCMakeTargetArgs)", WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)" } },
			});
			renames.Add(n.PlatformName);
			// The project configurations are updated first, then the solution, so that the
			// solution configuration list uses the names collected in renames and removals.
			UpdateConfigurations(cfg);
			AppHost.ActionRunner.ActiveSession.UpdateSolutionConfigurations(renames.ToArray(), null, removals.ToArray(), null);

			Dialogs2.ShowMessage("Added the '" + n.PlatformName + "' platform. Use Visual Studio Configuration Manager to select it.");
		}
		catch (Exception ex)
		{
			Dialogs2.ShowError(ex);
		}
	}

	/// <summary>
	/// A null target returns null, but a non-null target with no matching tree item throws instead
	/// of returning null. Matching is by UniqueID.
	/// </summary>
	public CMakeTargetItem FindTargetObject(ProjectModel2.ProjectTarget a)
	{
		if (a == null) return null;
		return TargetNodes.FirstOrDefault(o => o.Target.UniqueID == a.UniqueID) ?? throw new Exception("Could not find a target object for " + a.UniqueID);
	}

	/// <summary>
	/// Adds embedded data to the base debugging info. Header files from the ProvidedHeaders of
	/// every target become ExtraDependencies. An EmbeddedCMakeExtension is attached with references
	/// to the startup target, its BSP target, the resolved device and BSP ID, and its test
	/// framework.
	/// </summary>
	protected override void FillProjectInfo(IDELevelProjectInfoForDebugging ex, BuildConfigurationBase b)
	{
		base.FillProjectInfo(ex, b);

		List<string> deps = new List<string>();
		foreach (CMakeTargetItem t in TargetNodes)
			if (t.Target.State is FrameworkKinds.BspFramework framework)
				if (framework.ProvidedHeaders != null)
					foreach (ResourceEntry resource in framework.ProvidedHeaders)
						deps.Add(resource.File.k);

		if (ex.CMakeInfo != null)
		{
			EmbeddedCMakeExtension ext = new EmbeddedCMakeExtension();
			ex.CMakeInfo.ShowMemoryUsageOutput = true;
			ex.CMakeInfo.Extension = ext;
			ex.CMakeInfo.ExtraDependencies = deps.ToArray();

			// The startup target is referenced only when it has a dependency list, and BSP and
			// test-framework references only when its state is CMakeProjectData.
			if (GetStartupTarget(false)?.Target?.Links?.Dependencies != null)
			{
				ext.StartupTargetReference = new CMakeTargetReference(GetStartupTarget(false).Target);
				if (GetStartupTarget(false).Target?.State is FrameworkKinds.CMakeProjectData project)
				{
					ProjectModel2.ProjectTarget bspTarget = project.BspTarget;
					if (bspTarget != null)
					{
						ext.BSPReference = new CMakeTargetReference(bspTarget);
						if (bspTarget.State is FrameworkKinds.BspData bsp)
							ext.Resolved = new ResolvedBSPParameters() { Device = bsp.DeviceName, Reference = bsp.Reference };
					}
					if (project.TestFramework != null)
						ext.TestFWReference = new CMakeTargetReference(project.TestFramework);
				}
			}
		}

		// Runs even when CMakeInfo is null; only a non-empty LinkerScript from the startup
		// target's CMakeProjectData is passed on.
		if (GetStartupTarget(false)?.Target?.State is FrameworkKinds.CMakeProjectData inst && !string.IsNullOrEmpty(inst.LinkerScript))
			ex.KnownLinkerScript = new LinkerScriptInfo(inst.LinkerScript, null);
	}

	/// <summary>
	/// Lists every dependency of the debugged target that has a full path, with its raw CMake type.
	/// This only takes effect when the extension attached by FillProjectInfo is already present on
	/// a.CMakeInfo.
	/// </summary>
	protected override void FillDebugInfo(IDELevelProjectInfoForDebugging a, BuildConfigurationBase b, CMakeTargetItem c)
	{
		base.FillDebugInfo(a, b, c);
		if (c.Target?.Links?.Dependencies != null)
		{
			if (a.CMakeInfo?.Extension is EmbeddedCMakeExtension ext)
				ext.AllReferences = c.Target.Links.Dependencies.Where(o => o.Target?.FullPath != null).Select(o => new SimplifiedCMakeReference() { FullPath = o.Target.FullPath, Type = o.Target.RawModel?.type }).ToArray();
		}
	}

	/// <summary>
	/// Targets whose build rule comes from a find_bsp statement are left out of the base class's
	/// ambiguity handling.
	/// </summary>
	protected override bool IsTargetExcludedFromAmbiguity(ProjectModel2.ProjectTarget target)
    {
		return target?.BuildRule?.Statement.Backtrace.StatementName == "find_bsp";
	}

    /// <summary>
    /// Turns on coverage instrumentation for the BSP target linked to the startup target; a reports
    /// whether it was already on. The property may be a displayable value, on when its Title is
    /// "1", or a toggle; any other type throws.
    /// </summary>
    public void EnableCoverageInstrumentation(out bool a)
    {
		ProjectModel2.ProjectTarget p = (GetStartupTarget(true).Target?.State as FrameworkKinds.BspFramework)?.BspTarget;
		if (p == null)
			throw new Exception("Failed to locate the BSP target for the startup target");

		ProjectModel2.ProjectTarget t = p;
		PropertySet se = ProjectView.GetTargetProperties(t);
		VariableModel.IPropertyContainer w = se.FindProperty("cc.instrumentation.coverage", true);
		if (w is VariableModel.IDisplayable os)
			a = os.Title == "1";
		else
			if (w is VariableModel.IToggleable mc)
				a = mc.Enabled;
			else
				throw new Exception("Unexpected property type: " + w?.GetType());
		// Only writes the property when it was off, so a stays true for an already-enabled BSP and
		// nothing changes.
		if (!a)
		{
			if (w is VariableModel.IDisplayable os_1)
				os_1.Title = "1";
			else if (w is VariableModel.IToggleable mc_1)
				mc_1.Enabled = true;
		}
	}

	/// <summary>
	/// Files of a standalone BSP that lie under its Source folder are shown relative to
	/// ${BSP_ROOT}. Example: source C:\bsp\src\a.c with Source C:\bsp gives "${BSP_ROOT}/src/a.c".
	/// Other paths go to the cache's root encoder, or to the base method if there is none.
	/// </summary>
	public override string GetSourceDisplayPath(ProjectModel2.ProjectTarget target, ComponentEntry source, bool flag = false)
	{
		if (target?.State is FrameworkKinds.BspData inst && inst.IsStandalone)
		{
			string fullPath = System.IO.Path.GetFullPath(source.k);
			string bspRoot = System.IO.Path.GetFullPath(inst.Source);
			// The match is case-insensitive, and the check on the next character makes sure the
			// root ends at a path boundary, so C:\bsp2\x.c does not match root C:\bsp.
			if (fullPath.StartsWith(bspRoot, StringComparison.InvariantCultureIgnoreCase) &&
				(fullPath.Length == bspRoot.Length || bspRoot.EndsWith("\\") || bspRoot.EndsWith("/") || fullPath[bspRoot.Length] == '\\' || fullPath[bspRoot.Length] == '/'))
			{
				return "${BSP_ROOT}" + fullPath.Substring(bspRoot.Length).Replace('\\', '/');
			}
		}
		return CMakeCache?.RootEncoder?.Encode(source.k) ?? base.GetSourceDisplayPath(target, source, flag);
	}

	public BspUpdateContext CreateBuildContext(BspTranslator a)
	{
		// The startup path part is null when there is no startup target.
		return new BspUpdateContext(CMakeCache, a.Output, a.Version, GetStartupTarget(false)?.Target.FullPath);
	}

	/// <summary>
	/// Falls back to the zero value of the enum when there is no toolchain.
	/// </summary>
	public ToolchainSubtype ToolchainSubtype => Context?.Toolchain?.Subtype ?? 0;
    public string ToolchainName => Context?.Toolchain?.GnuTargetId;
	/// <summary>
	/// True once any configuration carries a Windows project override, such as the ones
	/// AddSimulationPlatform creates.
	/// </summary>
	public bool HasWindowsConfiguration => this.ProjectSettings.Configurations?.FirstOrDefault(o => o.ProjectSettingsOverride is WindowsProjectSubsystemSettings) != null;

	public bool HasImportedProjectProfile => (ProjectSettings?.Project as EmbeddedProjectSubsystemSettings)?.ImportedProjectProfile != null;

    /// <summary>
    /// Builds the embedded target model in two passes, then refreshes the project tree and returns
    /// the startup target. The second pass needs every state from the first, because a dependency
    /// can point to a target that appears later in the list.
    /// </summary>
    protected override CMakeTargetItem UpdateTargetModel(ProjectModel2 model, bool flag, ProjectStateData state, CMakeConfiguration configuration)
    {
        try
        {
            // Copied to an array because the targets are enumerated twice.
            ProjectModel2.ProjectTarget[] targets = model.Targets.ToArray();
            Dictionary<string, ProjectModel2.ProjectTarget> targetsByName = new Dictionary<string, ProjectModel2.ProjectTarget>();
            foreach (ProjectModel2.ProjectTarget g in targets)
            {
                // If two targets share a name, the later one replaces the earlier here. This map
                // resolves resource LinkedTarget and ResourceOwnerData.Owner in the second pass.
                targetsByName[g.RawModel.name] = g;
				string name = g.RawModel.name;
                switch (g.BuildRule.Definition?.Name)
                {
                    case "bsp":
                    case "standalone_bsp":
						// A non-empty CONFIGURABLE_PROJECT makes the BSP a LibraryData driven by
						// an external configurator, which ReconfigureProject looks for. Otherwise
						// it is a plain BspData with SOURCE and EXPLICIT_LOCATION.
						string configurableProject = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "CONFIGURABLE_PROJECT");
						FrameworkKinds.BspData bsp;
						if (configurableProject != null && configurableProject != "")
							bsp = new FrameworkKinds.LibraryData()
							{ ConfigurableProject = configurableProject, ConfiguratorID = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "CONFIGURATOR_ID"), GeneratedProjectProfile = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "GENERATED_PROJECT_PROFILE") };
						else
							bsp = new FrameworkKinds.BspData() { Source = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "SOURCE"), ExplicitLocation = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "EXPLICIT_LOCATION") };

						bsp.CoverageEnabled = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "COVERAGE_ENABLED") == "1";
						// The cache value is a semicolon list, e.g. "app;tests" becomes ["app",
						// "tests"]; if the key is missing, the field stays null.
						bsp.TargetsExcludedFromCoverage = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "TARGETS_EXCLUDED_FROM_COVERAGE")?.Split(new[] { ';' });
						bsp.DeviceName = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "MCU");

                        bsp.BspTarget = g;
						// With no toolchain this becomes the default context rather than null.
						bsp.Toolchain = (Context?.Toolchain?.CreateContext()).GetValueOrDefault();
						VisualGDB.Common_GUI.IDAndVersion id = new VisualGDB.Common_GUI.IDAndVersion(KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "ID"), KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "VERSION"));
                        // BSP files are loaded and Reference is set only when the cache gives a
                        // BSP ID; without one the state has no LoadedBsp or LoadedMcu.
                        if (!string.IsNullOrEmpty(id.ID))
                        {
                            string managedFrom = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "MANAGED_FROM");
							string projectProfile = KeyNameExtensions.ComposeUnderscoredKey(CMakeCache, name, "GENERATED_PROJECT_PROFILE");

							bspCache.ResolveBspInfo(Context?.Toolchain?.ToolchainBinding, id, bsp, managedFrom, projectProfile);
					        bsp.Reference = id;
                        }
                        g.State = bsp;
                        break;
                    case "testfw":
						FrameworkKinds.TestFrameworkData testFramework = new FrameworkKinds.TestFrameworkData() { FrameworkKey = KeyNameExtensions.ComposeKeySeparated(CMakeCache, name, "FRAMEWORK_ID") };
						// FindTestFramework also writes the framework's directory into the state
						// through the out parameter.
						testFramework.Framework = AppHost.FindTestFramework(testFramework.FrameworkKey, out testFramework.Directory);
						g.State = testFramework;
						break;
                    // Empty linker script values are stored as null, so later code can test only
                    // for null.
                    case "bsp_exe": g.State = new FrameworkKinds.CMakeProjectData() { LinkerScript = KeyNameExtensions.ComposeKey(CMakeCache, name, "LINKER_SCRIPT")?.NullIfEmpty(), ExplicitLinkerScript = KeyNameExtensions.ComposeKey(CMakeCache, name, "EXPLICIT_LINKER_SCRIPT")?.NullIfEmpty() }; break;
                    case "bsp_lib": g.State = new FrameworkKinds.BspLibraryData(); break;
                    case "bsp_framework":
						ProjectModel2.ProjectTarget frameworkTarget = g;
						FrameworkKinds.FrameworkData framework = new FrameworkKinds.FrameworkData()
						{
							FrameworkKey = KeyNameExtensions.ComposeKeySeparated(CMakeCache, name, "FRAMEWORK_ID"),
							Caption = KeyNameExtensions.ComposeKeySeparated(CMakeCache, name, "FRAMEWORK_CAPTION")
						};
						// An unparsable or missing FRAMEWORK_TYPE gives the enum's default value.
						EmbeddedFrameworkType? frameworkType = EnumNameLookup<EmbeddedFrameworkType>.Parse(KeyNameExtensions.ComposeKeySeparated(CMakeCache, name, "FRAMEWORK_TYPE"));
                        framework.Type = frameworkType.GetValueOrDefault();
						frameworkTarget.State = framework;
						break;
                    case "standalone_framework":
						ProjectModel2.ProjectTarget packageTarget = g;
						FrameworkKinds.PackageData package = new FrameworkKinds.PackageData();
                        package.FrameworkKey = KeyNameExtensions.ComposeKeySeparated(CMakeCache, name, "FRAMEWORK_ID");
						package.Caption = KeyNameExtensions.ComposeKeySeparated(CMakeCache, name, "FRAMEWORK_CAPTION");
						package.Directory = KeyNameExtensions.ComposeKeySeparated(CMakeCache, name, "FRAMEWORK_LOCATION");
						packageTarget.State = package;
						break;
                    case "auxiliary_exe_output": g.State = new FrameworkKinds.AuxiliaryOutputData(); break;
                    case "resource_header": g.State = new FrameworkKinds.ResourceHeaderData(); break;
                    case "resource_object": g.State = new FrameworkKinds.ResourceObjectData(); break;
                    // Only the owner's name is stored here; the second pass resolves it to a
                    // target.
                    case "embedded_target": g.State = new FrameworkKinds.ResourceOwnerData() { SourceTarget = KeyNameExtensions.ComposeKeyPair(CMakeCache, name, "SOURCE_TARGET") }; break;
                }
                // Applies to every BspFramework-derived state: IS_DUMMY equal to "1" marks it
                // inactive.
                if (g.State is FrameworkKinds.BspFramework pw8)
					pw8.IsInactive = KeyNameExtensions.ComposeKey(CMakeCache, name, "IS_DUMMY") == "1";
            }
            foreach (ProjectModel2.ProjectTarget h in targets)
            {
                if (h.State is FrameworkKinds.BspFramework i)
                {
					if (h?.Links?.Dependencies != null)
					{
						foreach (ProjectModel2.ReferenceEntry w in h.Links.Dependencies)
						{
                            // Each BSP dependency sets BspTarget, so with several BSP dependencies
                            // the last one wins. FrameworkData targets also add themselves to that
                            // BSP's Frameworks list.
                            if (w.Target?.State is FrameworkKinds.BspData referencedBsp)
							{
                                i.BspTarget = w.Target;
                                if (i is FrameworkKinds.FrameworkData)
                                    referencedBsp.Frameworks.Add(h);
                            }
							else if (w.Target?.State is FrameworkKinds.TestFrameworkData)
							{
                                if (i is FrameworkKinds.CMakeProjectData inst)
                                    inst.TestFramework = w.Target;
							}
						}
					}
                    // Packages with a directory load EFP.xml through the cache. For FrameworkData,
                    // BSP-type frameworks are matched by ClassID or ID among the BSP's own
                    // frameworks, and EFP-type ones come from the global catalog.
                    FrameworkKinds.PackageData inst1 = i as FrameworkKinds.PackageData;
                    if (inst1 != null && !inst1.Directory.IsNullOrEmpty())
                        inst1.Definition = bspCache.LoadFrameworkDefinition(inst1.Directory);
                    else
                    {
                        FrameworkKinds.FrameworkData framework = i as FrameworkKinds.FrameworkData;
                        if (framework != null)
						{
							FrameworkKinds.BspData ii8 = i.BspTarget?.State as FrameworkKinds.BspData;
							if (ii8 != null && framework.FrameworkKey != null)
							{
                                if (framework.Type == EmbeddedFrameworkType.BSP)
                                    framework.Definition = ii8.LoadedBsp?.BSP?.Frameworks?.FirstOrDefault(f => f.ClassID == framework.FrameworkKey || f.ID == framework.FrameworkKey);
                                else if (framework.Type == EmbeddedFrameworkType.EFP)
                                    framework.Definition = AppHost.FrameworkCatalog.FindEmbeddedFramework(framework.FrameworkKey);
							}
						}
                    }
                    // REFERENCED_RESOURCES is a semicolon list of resource names, e.g.
                    // "logo;font". Each name's SOURCE_FILE is resolved against the target's source
                    // directory, and LinkedTarget is the target with the same name, if any.
                    string resources = KeyNameExtensions.ComposeKey(CMakeCache, h.RawModel.name, "REFERENCED_RESOURCES")?.Trim().NullIfEmpty();
                    if (resources != null)
                    {
                        FolderInfo folder = new FolderInfo(h.SourceDirectory, PathKind.d);
                        List<ResourceEntry> l_2 = new List<ResourceEntry>();
                        foreach (string s in resources.Split(new [] { ';' }))
                        {
                            ResourceEntry p8 = null;
							string sourceFile = KeyNameExtensions.ComposeKeyPair(CMakeCache, s, "SOURCE_FILE");
                            if (!string.IsNullOrEmpty(sourceFile))
                                p8 = new ResourceEntry() { Name = s, File = folder.c(NativePath.GetFullPathOrNull(sourceFile)), Target = h, LinkedTarget = targetsByName.GetOrDefault(s), Header = KeyNameExtensions.ComposeKeyPair(CMakeCache, s, "RESOURCE_HEADER"), Section = KeyNameExtensions.ComposeKeyPair(CMakeCache, s, "SECTION") };
                            // Resources with no SOURCE_FILE leave p8 null and are skipped; Target
                            // is h for the others.
                            if (p8?.Target != null)
                                l_2.Add(p8);
                        }
                        // If no resource is valid, ProvidedHeaders stays unset on the fresh state.
                        if (l_2.Count > 0)
                            i.ProvidedHeaders = l_2.ToArray();
                    }
                }
                if (h.State is FrameworkKinds.ResourceOwnerData u && !string.IsNullOrEmpty(u.SourceTarget))
                    u.Owner = targetsByName.GetOrDefault(u.SourceTarget);
            }
            // The existing tree builder is kept when it accepts the new model through
            // UpdateFilter; otherwise a new one is built.
            if ((RootNode as ProjectTreeBuilder)?.UpdateFilter(model) != true)
                RootNode = new ProjectTreeBuilder(this, model);
            ProjectTreeBuilder treeBuilder = RootNode as ProjectTreeBuilder;
            if (treeBuilder.IsFailed != flag)
				treeBuilder.IsFailed = flag;
            return FindStartupTarget();
        }
        catch (Exception x_1)
        {
            Diagnostics2.Log.Error(x_1, "Failed to build Embedded CMake target model");
            return base.UpdateTargetModel(model, flag, state, configuration);
        }
    }

    /// <summary>
    /// Defaults to the first externally configurable BSP target. A target without LibraryData, or a
    /// configurator ID that cannot be found, throws. After reconfiguring, the project is reloaded
    /// with CompleteLoad(false) before the success message is shown.
    /// </summary>
    public void ReconfigureProject(bool flag, ProjectModel2.ProjectTarget a = null)
	{
        if (a == null)
            a = CodeModelTargets.FirstOrDefault(o => o.State is FrameworkKinds.LibraryData);
        FrameworkKinds.LibraryData ex = a.State as FrameworkKinds.LibraryData ?? throw new Exception("Failed to load the externally configurable project information");
		(AppHost.ActionRunner.ExternalConfigurators.Find(ex.ConfiguratorID) ?? throw new Exception("Failed to locate the external configurator")).Reconfigure(ex, flag);
		CompleteLoad(false);
		Dialogs2.ShowMessage("The project structure has been updated successfully.");
	}

    /// <summary>
    /// Files owned by a BSP target count as target items only for standalone BSPs; files owned by
    /// frameworks never do.
    /// </summary>
    public override bool HasItemTarget(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode a)
    {
        if (!base.HasItemTarget(a))
            return false;
        if (a.Owner is ProjectModel2.ProjectTarget b)
        {
            if (b.State is FrameworkKinds.BspData c)
                return c.IsStandalone;
            if (b.State is FrameworkKinds.FrameworkData)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Framework targets cannot be edited unless they are packages or standalone BSPs; all others
    /// defer to the base rule.
    /// </summary>
    public override bool CanModifyTarget(BuildTarget a)
    {
        if (a is ProjectModel2.ProjectTarget b)
        {
            if (b.State is FrameworkKinds.FrameworkData && !(b.State is FrameworkKinds.PackageData))
            {
                if (!(b.State is FrameworkKinds.BspData d) || !d.IsStandalone)
                    return false;
            }
        }
        return base.CanModifyTarget(a);
    }

    /// <summary>
    /// The $$TARGETNAME$$ and $$TARGETSOURCES$$ placeholders in these templates are filled when an
    /// item is created. The unit-test item is offered only when the custom edition check passes.
    /// </summary>
    public override AddNewProjectItemWindow.Item[] GetAddNewItemTemplates()
    {
        List<AddNewProjectItemWindow.Item> items = new List<AddNewProjectItemWindow.Item>()
        {
             new AddNewProjectItemWindow.Item(){  Name = "Embedded Executable", FileNameBase = "Executable", Type = AddNewProjectItemWindow.ItemType.Executable,
                 Tag = new SimpleTargetTemplate(){ CMakeStatement = "add_bsp_based_executable(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$\r\n\tGENERATE_BIN\r\n\tGENERATE_MAP)", SourceText = "int main()\n{\n\tasm(\"nop\");\n\t//TODO: add your logic here\n\treturn 0;\n}\n" } },
             new AddNewProjectItemWindow.Item(){  Name = "Embedded Static Library", FileNameBase = "StaticLibrary", Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
                 Tag = new SimpleTargetTemplate(){ CMakeStatement = "add_bsp_based_library(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$)", SourceText = "int $$TARGETNAME$$Function()\n{\n\treturn 123;\n}\n", HeaderText = "#pragma once\r\n\r\n#ifdef __cplusplus\r\nextern \"C\"\r\n{\r\n#endif\r\n\r\nint $$TARGETNAME$$Function();\r\n\r\n#ifdef __cplusplus\r\n}\r\n#endif\r\n\r\n" } }
        };

        items.AddRange(CreateBuiltInItems());
        if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
            items.Add(new AddNewProjectItemWindow.Item() { Name = "Unit Test Executable", FileNameBase = "TestExecutable", Type = AddNewProjectItemWindow.ItemType.UnitTest,
                Tag = new CustomItemTemplate(OnUnitTestProjectCreated) });

        return items.ToArray();
    }

    /// <summary>
    /// Returns the directory that represents the target: the Source of a standalone BSP, the
    /// package directory (throwing if it is unknown), or the folder of the CMake file defining an
    /// executable or BSP library.
    /// </summary>
    public override string MatchesTarget(ProjectModel2.ProjectTarget c, string a, bool b)
    {
        if (c.State is FrameworkKinds.BspData c1 && c1.IsStandalone)
            return c1.Source;
        if (c.State is FrameworkKinds.PackageData c11)
            return c11.Directory ?? throw new Exception("Could not locate the directory for " + c.RawModel.name);
        if (c.State is FrameworkKinds.CMakeProjectData || c.State is FrameworkKinds.BspLibraryData)
            if (c.BuildRule?.Location.RawFilePath != null)
                return System.IO.Path.GetDirectoryName(c.BuildRule.Location.RawFilePath);
        return base.MatchesTarget(c, a, b);
    }

    /// <summary>
    /// Offered only for files owned by BSP or framework targets, matching what ApplyOperation can
    /// handle.
    /// </summary>
    public override bool CanExecuteOperation(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode a)
    {
        if (a.Owner is ProjectModel2.ProjectTarget r)
        {
            if (r.State is FrameworkKinds.BspData || r.State is FrameworkKinds.FrameworkData)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Copies a BSP or framework file into the source directory of the first executable built on
    /// the same BSP, keeping its relative path: src/startup.c goes to &lt;exe
    /// dir&gt;/src/startup.c. It then adds the file to that executable and opens it in the editor.
    /// </summary>
    public override void ApplyOperation(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode a)
	{
		ProjectModel2.ProjectTarget bspTarget = ((a.Owner as ProjectModel2.ProjectTarget)?.State as FrameworkKinds.BspFramework)?.BspTarget;
		if (bspTarget == null)
			throw new Exception("Failed to locate the BSP corresponding to " + a.DisplayName);
		ProjectModel2.ProjectTarget tg = CodeModelTargets.FirstOrDefault(o => o.State is FrameworkKinds.CMakeProjectData exe && exe.BspTarget == bspTarget) ?? throw new Exception("No executables reference " + bspTarget.RawModel.name);
		string targetDir = System.IO.Path.GetFullPath(tg.SourceDirectory);
		string targetFile = System.IO.Path.Combine(targetDir, a.SourcePath.b);
		string overwriteWarning = null;
		if (System.IO.File.Exists(targetFile))
			overwriteWarning = "\r\nTHE ORIGINAL CONTENTS OF " + targetFile + " WILL BE OVERWRITTEN.";
		// Declining throws OperationCanceledException, so nothing is copied.
		if (!Dialogs2.AskYesNo(a.SourcePath.b + " will be copied to " + targetDir + " and added directly to " + tg.RawModel.name + " so that you can edit it." + overwriteWarning + "\r\nThe original file will be excluded from building. Proceed?"))
			throw new OperationCanceledException();
		// The copy overwrites an existing file, as the prompt warns.
		System.IO.File.Copy(a.DisplayName, targetFile, true);
		using (ChangeBatch c = new ChangeBatch())
			ProjectView.AddSourceFolders(tg, new ComponentEntry[] { new FolderInfo(tg.SourceDirectory, PathKind.a).c(a.SourcePath.b) }, c, null, SourceAdditionOptions.Default);
		AppHost.ActionRunner.ActiveSession.Open(targetFile, -1, -1, CsvOpenMode.OpenInEditor);
	}

	public void ShowBspConversionDialog()
    {
    	// Uses the startup target, or else the first executable; the project is saved and fully
    	// reloaded only when the dialog returns true.
    	CMakeTargetItem primary = GetStartupTarget(false) ?? TargetNodes.FirstOrDefault(o => o.IsExecutable) ?? throw new Exception("Could not find the primary executable for the project");
    	ManagedBSPConversionDialog.ModelImpl t = new ManagedBSPConversionDialog.ModelImpl(new BspConversion.BspConversionRequest(ProjectLocation.Path, primary, ProjectSettings, null));
        if (AppHost.GUIService.ShowModelBasedWindow<bool>(t))
        {
        	SaveSettings();
            CompleteLoad(true);
        }
    }

	/// <summary>
	/// Run after the unit-test template creates its item, to add the test framework sample at the
	/// chosen location.
	/// </summary>
	private void OnUnitTestProjectCreated(AddNewProjectItemWindow.RunResult result)
	{
		ProjectView.AddTestFrameworkSample(result.FinalName, result.Location);
	}

    /// <summary>
    /// Picks a tree node type from the item's type and, for targets, from their State. Checks run
    /// in order, so a state that passes several tests gets the node type of the first match.
    /// </summary>
    private class NodeFactory : ProjectItemFactory
    {
        public override AnalysisResult CreateItem(CMakeProject project, IIdentifiable item)
        {
            BspCMakeProject bspProject = (BspCMakeProject)project;
            if (item is BspTargetGroup projectItem)
                return new BspProjectNode(project, projectItem);
            if (item is ProjectModel2.ProjectTarget target)
            {
                object data = target.State;
                if (data is FrameworkKinds.PackageData)
                    return new PackageTargetItem(bspProject, target);
                if (data is FrameworkKinds.FrameworkData)
                    return new FrameworkTargetItem(bspProject, target);
                if (data is FrameworkKinds.CMakeProjectData)
                    return new CoreTargetItem(bspProject, target, false);
                return new EmbeddedTargetItem(project, target, false);
            }
            if (item is ProjectModel2.CMakeSource source)
                return new FrameworkReferencesFolderItem(project, source);
            if (item is ProjectModel2.ReferenceEntry reference)
                return new FrameworkReferenceItem(project, reference);
            if (item is EmbeddedResourceCategory resourceCategory)
                return new ResourceInitializer(project, resourceCategory, this);
            if (item is ResourceEntry resource)
                return new EmbeddedResourceItem(bspProject, resource);
            if (item is LinkerScriptCategory linkerScripts)
                return new LinkerScriptInitializer(project, linkerScripts, this);
            if (item is LinkerScriptItem other)
                return new LinkerScriptNode(bspProject, other);
            return base.CreateItem(project, item);
        }
    }

	/// <summary>
	/// Keeps data across model reloads: loaded BSPs and translators are keyed by ID and version,
	/// and framework definitions by the path of their definition file.
	/// </summary>
	private class BspCache
    {
        private class CachedFramework
        {
            public EmbeddedFramework Framework;
            public DateTime Timestamp;
        }

        private readonly Dictionary<VisualGDB.Common_GUI.IDAndVersion, LoadedBSP> loadedBsps;
        private readonly Dictionary<VisualGDB.Common_GUI.IDAndVersion, BspTranslator> translators;
        private readonly Dictionary<string, CachedFramework> frameworks;

        public BspCache()
        {
            loadedBsps = new Dictionary<VisualGDB.Common_GUI.IDAndVersion, LoadedBSP>();
            translators = new Dictionary<VisualGDB.Common_GUI.IDAndVersion, BspTranslator>();
            frameworks = new Dictionary<string, CachedFramework>();
        }

        /// <summary>
        /// If both the managed-from location and the project profile are given, a translator keyed
        /// by ID and version supplies the MCU, and the BSP comes from that MCU. Otherwise the BSP
        /// comes from the catalog for the toolchain and the MCU is looked up by DeviceName. A null
        /// toolchain leaves the state untouched.
        /// </summary>
        public void ResolveBspInfo(LoadedToolchain p, VisualGDB.Common_GUI.IDAndVersion d, FrameworkKinds.BspData c, string e, string b)
        {
			if (p == null)
				return;
            BspTranslator d2;
            if (!string.IsNullOrEmpty(e) && !string.IsNullOrEmpty(b))
            {
                d2 = translators.GetOrInsert(d, key => new BspTranslator(AppHost.TranslatorEngine.FindProvider(d.ID), new FilePathInfo(e, System.IO.Path.GetDirectoryName(b)), d.Version));
                if (d2 == null) return;
                c.Translator = d2;
                c.LoadedMcu = d2.GetTranslatedMCU(p);
                c.LoadedBsp = c.LoadedMcu?.BSP;
                return;
            }
			LoadedBSP loadedBsp = loadedBsps.GetOrInsert(d, key => AppHost.FrameworkCatalog.FindBsp(p, d.ID, d.Version));
			if (loadedBsp == null)
				return;
			c.LoadedBsp = loadedBsp;
			c.LoadedMcu = loadedBsp.FindMCUByID(c.DeviceName);
        }

		/// <summary>
		/// Loads EFP.xml from the given directory and returns null if it is missing. A cached entry
		/// is reused while the file's last-write time is unchanged. A failed load is logged and
		/// cached as null, so it is retried only after the file changes.
		/// </summary>
		public EmbeddedFramework LoadFrameworkDefinition(string a)
		{
			string definitionFile = System.IO.Path.Combine(a, "EFP.xml");
			if (!System.IO.File.Exists(definitionFile))
				return null;
			if (frameworks.TryGetValue(definitionFile, out CachedFramework cached) && System.IO.File.GetLastWriteTime(definitionFile) == cached.Timestamp)
				return cached.Framework;
			EmbeddedFramework framework = null;
			try
			{
				// Only the first framework in the package is used.
				framework = XmlTools.LoadObject<EmbeddedFrameworkPackage>(definitionFile).Frameworks.FirstOrDefault();
			}
			catch (Exception z2)
			{
				Diagnostics2.Log.Error(z2, "failed to load " + definitionFile);
			}
			frameworks[definitionFile] = new CachedFramework() { Framework = framework, Timestamp = System.IO.File.GetLastWriteTime(definitionFile) };
			return framework;
		}
	}
}
