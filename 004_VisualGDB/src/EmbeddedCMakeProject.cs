/*
 * Models an embedded CMake project. The CMake code model and the per-target properties in the
 * CMake cache become typed project objects: BSPs, executables, libraries, frameworks, test
 * frameworks and resource targets. BuildTargetModel assigns each target's ProjectObject in a first
 * pass and links dependencies in a second pass. The tree, build, debug, path and new-item members
 * below branch on those ProjectObject types. A private BspCache is kept for the project's
 * lifetime, so loaded BSPs and framework packages are reused across model rebuilds. The file also
 * adds simulation platforms, reconfigures externally configurable BSPs and copies BSP files into
 * executables.
 */
using BSPEngine;
using EmbeddedCMakeTargets;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;
using NewItem = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item;
using NewItemType = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType;
using NewItemRunResult = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.RunResult;
using LibraryReference = CMakeCodeModel.LibraryReference;
using ProjectTreeNode = ProjectTreeModel<ProjectItem, ProjectTree.ImageIndex, CMakeCodeModel.LibraryReference>.Node;

/// <summary>
/// Targets are classified by the role attribute of their CMake statement, and most behaviour
/// depends on that classification.
/// </summary>
internal class EmbeddedCMakeProject : ProjectItem
{
	/// <summary>
	/// Created once per project and never replaced, so a rescan reuses BSPs and frameworks already
	/// loaded by earlier scans.
	/// </summary>
	readonly BspCache _BspCache;

	public EmbeddedCMakeProject(ProjectTree tree, VisualGDBProjectSettings2 settings) : base(tree, settings)
	{
		_BspCache = new BspCache();
		// Tree nodes for this project are produced by ProjectObjectFactory, which picks a node
		// class from each reference's ProjectObject type.
		ObjectFactory = new ProjectObjectFactory();
	}

	protected override ProjectModelExpert CreateBspModel() { return new EmbeddedCMakeProjectModelExpert(this); }

	/// <summary>
	/// The cast relies on ModelExpert having been created by CreateBspModel; any other model type
	/// throws InvalidCastException here.
	/// </summary>
	public EmbeddedCMakeProjectModelExpert BspProjectModel { get { return (EmbeddedCMakeProjectModelExpert)ModelExpert; } }

	/// <summary>
	/// Returns a default struct (null project and alias) when the target, its code model target or
	/// its name is missing, or when the cache has no BSP_ALIAS property; ToString and RootDirectory
	/// then return null.
	/// </summary>
	public BspAliasReference GetBspReference(LibraryReference target)
	{
		string name = target?.CodeModelTarget?.name;
		if (name == null)
			return default(BspAliasReference);
		string alias = CMakeProperties.GetOptionalProperty(CMakeCache, name, "BSP_ALIAS");
		if (alias == null)
			return default(BspAliasReference);
		return new BspAliasReference(this, alias);
	}

	public void AddSimulationPlatform()
	{
		try
		{
			// The window is told whether the project has no configurations yet, so it can offer to
			// rename the main platform; null means the user cancelled.
			var wnd = AddSimulationPlatformWindow.Run(SettingsFile.Configurations.IsNullOrEmpty());
			if (wnd == null)
				return;
			var configs = SettingsFile.Configurations ?? new List<VisualGDBConfiguration>();
			// Platform names must be unique; a duplicate throws, and the catch block below shows
			// it as an error.
			if (configs.FirstOrDefault(p => p.PlatformName == wnd.PlatformName) != null)
				throw new Exception($"'{wnd.PlatformName}' already exists.");
			var added = new List<string>();
			var removed = new List<string>();

			string mainPlatform;
			// With no configurations, the main platform is created first. A rename away from the
			// default name is sent to the solution as a removal plus an addition.
			if (configs.Count == 0)
			{
				mainPlatform = ProjectItem.DefaultConfigurationName;
				if (wnd.NewMainPlatformName != null && wnd.NewMainPlatformName != ProjectItem.DefaultConfigurationName)
				{
					mainPlatform = wnd.NewMainPlatformName;
					removed.Add(ProjectItem.DefaultConfigurationName);
					added.Add(wnd.NewMainPlatformName);
				}
				configs.Add(new VisualGDBConfiguration { PlatformName = mainPlatform });
			}

			// The current CMake build settings are cloned, so changing the toolchain affects only
			// the new platform's override and not the shared settings.
			var buildSettings = (((SettingsHolderBase)Settings).ProjectSettings.Build as CMakeBuildSubsystemSettings)?.Clone();
			if (buildSettings == null)
				throw new Exception("Failed to load CMake build settings");
			buildSettings.ToolchainID = wnd.Toolchain.Key;

			// The new platform builds with the chosen toolchain and debugs locally. GDB is given
			// the selected CMake target, its arguments and its launch directory through macros.
			configs.Add(new VisualGDBConfiguration
			{
				PlatformName = wnd.PlatformName,
				ProjectSettingsOverride = new WindowsProjectSubsystemSettings(),
				BuildSettingsOverride = buildSettings,
				DebugSettingsOverride = new LocalDebugSubsystemSettings
				{
					LaunchGDBSettings = new VisualGDBProjectHelpers.GDBLaunchParametersNewInstance
					{
						DebuggedProgram = "$(SelectedCMakeTarget)",
						ProgramArguments = "$(SelectedCMakeTargetArgs)",
						WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)"
					}
				}
			});

			added.Add(wnd.PlatformName);
			// Project configurations are updated before the solution, so the solution only gains
			// platform names that the project already has.
			UpdateProjectConfigurations(configs);
			PluginServices.VisualStudio.Interactions.Configurations.UpdateSolutionConfigurations(added.ToArray(), null, removed.ToArray(), null);
			MessageBoxHelper.ShowInfo($"Added the '{wnd.PlatformName}' platform. Use Visual Studio Configuration Manager to select it.");
		}
		catch (Exception ex)
		{
			MessageBoxHelper.ShowError(ex);
		}
	}

	/// <summary>
	/// A null library gives null. A non-null library with no matching UniqueID throws instead of
	/// returning null.
	/// </summary>
	public TargetObject FindTargetObject(LibraryReference library)
	{
		if (library == null)
			return null;
		return TargetObjects.FirstOrDefault(t => t.Library.UniqueID == library.UniqueID) ?? throw new Exception($"Could not find a target object for {library.UniqueID}");
	}

	protected override void AddProjectInfoForBuilding(IDELevelProjectInfoForBuilding b, IResolvedProjectParameters a)
	{
		base.AddProjectInfoForBuilding(b, a);

		// Full source paths of every resource referenced by any target, taken from the
		// ResourceReferences filled in by BuildTargetModel.
		List<string> defaultResources = new List<string>();

		foreach (var t in TargetObjects)
		{
			if (t.Library.ProjectObject is EmbeddedCMakeTargetInfo info && info.ResourceReferences != null)
			{
				foreach (var r in info.ResourceReferences)
				{
					defaultResources.Add(r.SourceFile.FullPath);
				}
			}
		}

		if (b.CMakeInfo != null)
		{
			var eci = new EmbeddedCMakeExtension();

			b.CMakeInfo.ShowMemoryUsageOutput = true;
			b.CMakeInfo.Extension = eci;
			b.CMakeInfo.ExtraDependencies = defaultResources.ToArray();
			// The startup, BSP and test framework references are set only when the startup target
			// has a dependency list. The BSP and test framework references need an
			// EmbeddedExecutableInfo.
			if (StartupTarget?.Library?.Dependencies?.Items != null)
			{
				eci.StartupTargetReference = new CMakeTargetReference(StartupTarget.Library);

				if (StartupTarget.Library?.ProjectObject is EmbeddedExecutableInfo eei)
				{
					if (eei.ParentBSP != null)
						eci.BSPReference = new CMakeTargetReference(eei.ParentBSP);
					if (eei.TestFramework != null)
						eci.TestFWReference = new CMakeTargetReference(eei.TestFramework);
				}
			}
		}

		// Applied whether or not CMake info exists. An empty linker script leaves
		// KnownLinkerScript untouched.
		if (StartupTarget?.Library?.ProjectObject is EmbeddedExecutableInfo startupTarget)
		{
			if (!string.IsNullOrEmpty(startupTarget.LinkerScript))
				b.KnownLinkerScript = new LinkerScriptInfo(startupTarget.LinkerScript, null);
		}
	}

	protected override void AddDebuggingInfo(IDELevelProjectInfoForDebugging b, IResolvedProjectParameters c, TargetObject a)
	{
		base.AddDebuggingInfo(b, c, a);

		// Only fills in an extension that is already an EmbeddedCMakeExtension. Dependencies whose
		// target has no library name are dropped from the array.
		if (a.Library?.Dependencies?.Items != null)
		{
			if (b.CMakeInfo?.Extension is EmbeddedCMakeExtension ext)
			{
				ext.AllReferencedLibraries = a.Library.Dependencies.Items.Select(d => d.Target?.LibraryName).WhereNotNullArray();
			}
		}
	}

	protected override bool IsFindBspStatement(LibraryReference a)
	{
		// A target counts as a BSP lookup when its defining CMake command is find_bsp.
		return a?.Statement?.Command.Syntax.StatementName == "find_bsp";
	}

	/// <summary>
	/// coverageEnabled reports the state before the call. If coverage was off, the BSP's coverage
	/// alias is switched on, so a second call reports true.
	/// </summary>
	public void EnableCoverage(out bool coverageEnabled)
	{
		var bsp = (GetStartupTarget(true).Library?.ProjectObject as EmbeddedCMakeTargetInfo)?.ParentBSP;
		if (bsp == null)
			throw new Exception("Failed to locate the BSP target for the startup target");

		var bspConfig = BspProjectModel.GetProjectFileModel(bsp);
		var coverageAlias = bspConfig.GetAliasByName("cc.instrumentation.coverage", true);
		// The alias can be a bool property holding the string "1" or a checkbox. Any other type,
		// or a missing alias, throws.
		if (coverageAlias is ProjectProperties.BoolProjectProperty bpp)
			coverageEnabled = bpp.StringValue == "1";
		else if (coverageAlias is ProjectProperties.CheckboxProjectProperty cbpp)
			coverageEnabled = cbpp.Checked;
		else
			throw new Exception("Unexpected property type: " + coverageAlias?.GetType());

		if (!coverageEnabled)
		{
			if (coverageAlias is ProjectProperties.BoolProjectProperty b2)
			{
				b2.StringValue = "1";
			}
			else if (coverageAlias is ProjectProperties.CheckboxProjectProperty cb2)
			{
				cb2.Checked = true;
			}
		}
	}

	public override string GetPortablePath(LibraryReference p, ProjectFileName f, bool goingFwd = false)
	{
		// For a standalone BSP, files under its source location get a ${BSP_ROOT} path with
		// forward slashes. For example, BSP C:\bsp and file C:\bsp\src\a.c give
		// ${BSP_ROOT}/src/a.c.
		if (p?.ProjectObject is EmbeddedCMakeBSPInfo bspi && bspi.IsStandalone)
		{
			var absPath = Path.GetFullPath(f.FullPath);
			var absBSP = Path.GetFullPath(bspi.SourceLocation);
			// The prefix must end at a directory boundary, so a sibling directory whose name starts
			// with the BSP path does not match.
			if (absPath.StartsWith(absBSP, StringComparison.InvariantCultureIgnoreCase) &&
				(absPath.Length == absBSP.Length || absBSP.EndsWith("\\") || absBSP.EndsWith("/") || absPath[absBSP.Length] == '\\' || absPath[absBSP.Length] == '/'))
				return "${BSP_ROOT}" + absPath.Substring(absBSP.Length).Replace('\\', '/');
		}

		// Other files are encoded by the cache's root encoder. The base implementation is used
		// only when there is no cache or encoder.
		return CMakeCache?.RootEncoder?.Encode(f.FullPath) ?? base.GetPortablePath(p, f, goingFwd);
	}

	/// <summary>
	/// Any missing link in the chain yields the enum's default value.
	/// </summary>
	public BSPEngine.ToolchainSubtype ToolchainSubtype => (Settings?.ManagedToolchain?.BSPToolchain?.Toolchain?.Subtype).GetValueOrDefault();

	public string GnuTargetId => Settings?.ManagedToolchain?.BSPToolchain?.Toolchain?.GNUTargetID;

	/// <summary>
	/// True once any configuration overrides project settings with Windows settings, as the
	/// platforms from AddSimulationPlatform do.
	/// </summary>
	public bool HasWindowsProjectConfiguration => ProjectFile.Configurations?.FirstOrDefault(p => p.ProjectSettingsOverride is WindowsProjectSubsystemSettings) != null;

	/// <summary>
	/// Runs two passes over the same target array. The second pass resolves dependencies through
	/// ProjectObject values, so every target must be classified first.
	/// </summary>
	protected override TargetObject BuildTargetModel(CMakeCodeModel model, bool rescan, EmbeddedSolution existingSolution, IProgressWithCancellation progress)
	{
		try
		{
			var targets = model.Targets.ToArray();

			var byName = new Dictionary<string, LibraryReference>();
			foreach (var target in targets)
			{
				// Filled during the first pass so that resource and external-target lookups in the
				// second pass can find any target by name.
				byName[target.CodeModelTarget.name] = target;
				string name = target.CodeModelTarget.name;
				// Targets with no role or an unknown role keep whatever ProjectObject they already
				// had.
				switch (target.Statement.RoleAttribute?.Value.Text)
				{
					case "bsp":
					case "standalone_bsp":
						string configurableProject = CMakeProperties.GetProperty(CMakeCache, name, "CONFIGURABLE_PROJECT");
						EmbeddedCMakeBSPInfo bspInfo;
						// A non-empty CONFIGURABLE_PROJECT property turns the BSP into a
						// ConfigurableBSPInfo, which ReconfigureProject looks for. Otherwise
						// SOURCE and EXPLICIT_LOCATION describe where it lives.
						if (!string.IsNullOrEmpty(configurableProject))
						{
							bspInfo = new ConfigurableBSPInfo
							{
								ConfigurableProjectPath = configurableProject,
								ConfiguratorID = CMakeProperties.GetProperty(CMakeCache, name, "CONFIGURATOR_ID"),
								GeneratedProjectProfile = CMakeProperties.GetProperty(CMakeCache, name, "GENERATED_PROJECT_PROFILE")
							};
						}
						else
						{
							bspInfo = new EmbeddedCMakeBSPInfo
							{
								SourceLocation = CMakeProperties.GetProperty(CMakeCache, name, "SOURCE"),
								ExplicitLocation = CMakeProperties.GetProperty(CMakeCache, name, "EXPLICIT_LOCATION")
							};
						}
						bspInfo.CoverageEnabled = CMakeProperties.GetProperty(CMakeCache, name, "COVERAGE_ENABLED") == "1";
						// A semicolon-separated list of target names; a missing property leaves
						// the array null.
						bspInfo.TargetsExcludedFromCoverage = CMakeProperties.GetProperty(CMakeCache, name, "TARGETS_EXCLUDED_FROM_COVERAGE")?.Split(';');
						bspInfo.MCUID = CMakeProperties.GetProperty(CMakeCache, name, "MCU");
						// A BSP target points to itself, so code that goes through ParentBSP works
						// on BSP nodes too.
						bspInfo.ParentBSP = target;
						bspInfo.Toolchain = Settings?.ManagedToolchain;
						// The key pairs ID with SOURCE, so the same BSP ID at two locations is
						// loaded twice. Without an ID no BSP is loaded and BSP and MCU stay unset.
						var bspKey = new BSPKey(CMakeProperties.GetProperty(CMakeCache, name, "ID"), CMakeProperties.GetProperty(CMakeCache, name, "SOURCE"));
						if (!string.IsNullOrEmpty(bspKey.ID))
							_BspCache.AssignBsp(Settings?.ManagedToolchain?.BSPToolchain, bspKey, bspInfo);
						target.ProjectObject = bspInfo;
						break;
					case "bsp_exe":
						target.ProjectObject = new EmbeddedExecutableInfo
						{
							LinkerScript = CMakeProperties.GetOptionalProperty(CMakeCache, name, "LINKER_SCRIPT").NullIfEmpty(),
							ExplicitLinkerScript = CMakeProperties.GetOptionalProperty(CMakeCache, name, "EXPLICIT_LINKER_SCRIPT").NullIfEmpty()
						};
						break;
					case "bsp_lib":
						target.ProjectObject = new EmbeddedLibraryInfo();
						break;
					case "testfw":
						var tfw = new TestFrameworkInfo { FrameworkID = CMakeProperties.GetStringProperty(CMakeCache, name, "FRAMEWORK_ID") };
						// Any failure to locate the framework is reported through the LoadError
						// field rather than by throwing.
						tfw.Framework = PluginServices.LocateTestFramework(tfw.FrameworkID, out tfw.LoadError);
						target.ProjectObject = tfw;
						break;
					case "bsp_framework":
						target.ProjectObject = new EmbeddedFrameworkInfo
						{
							FrameworkID = CMakeProperties.GetStringProperty(CMakeCache, name, "FRAMEWORK_ID"),
							FrameworkName = CMakeProperties.GetStringProperty(CMakeCache, name, "FRAMEWORK_CAPTION"),
							FrameworkType = EnumUtils<EmbeddedFrameworkType>.FromString(CMakeProperties.GetStringProperty(CMakeCache, name, "FRAMEWORK_TYPE")).GetValueOrDefault()
						};
						break;
					case "standalone_framework":
						target.ProjectObject = new StandaloneFrameworkInfo
						{
							FrameworkID = CMakeProperties.GetStringProperty(CMakeCache, name, "FRAMEWORK_ID"),
							FrameworkName = CMakeProperties.GetStringProperty(CMakeCache, name, "FRAMEWORK_CAPTION"),
							FrameworkLocation = CMakeProperties.GetStringProperty(CMakeCache, name, "FRAMEWORK_LOCATION")
						};
						break;
					case "auxiliary_exe_output":
						target.ProjectObject = new BinaryConversionInfo();
						break;
					case "resource_header":
						target.ProjectObject = new BSPHeaderFileInfo();
						break;
					case "resource_object":
						target.ProjectObject = new BSPObjectFileInfo();
						break;
					case "embedded_target":
						target.ProjectObject = new GenericExternalTargetInfo { TargetName = CMakeProperties.GetEncodedProperty(CMakeCache, name, "SOURCE_TARGET") };
						break;
				}

				// Only roles that produced an EmbeddedCMakeTargetInfo can be dummies; the cache
				// value must be exactly "1".
				if (target.ProjectObject is EmbeddedCMakeTargetInfo targetInfo)
					targetInfo.IsDummy = CMakeProperties.GetOptionalProperty(CMakeCache, name, "IS_DUMMY") == "1";
			}

			foreach (var target in targets)
			{
				if (target.ProjectObject is EmbeddedCMakeTargetInfo info)
				{
					if (target.Dependencies?.Items != null)
					{
						foreach (var dependency in target.Dependencies.Items)
						{
							// Every dependency on a BSP overwrites ParentBSP, so with several BSP
							// dependencies the last one wins. Framework targets also register
							// themselves with that BSP.
							if (dependency.Target?.ProjectObject is EmbeddedCMakeBSPInfo bsp)
							{
								info.ParentBSP = dependency.Target;
								if (target.ProjectObject is EmbeddedFrameworkInfo)
									bsp.Frameworks.Add(target);
							}
							else if (dependency.Target?.ProjectObject is TestFrameworkInfo)
							{
								if (target.ProjectObject is EmbeddedExecutableInfo exe)
									exe.TestFramework = dependency.Target;
							}
						}
					}

					// Standalone frameworks are tested first and load their EFP.xml through the
					// cache. Other frameworks are resolved only once a parent BSP and an ID are
					// known.
					if (target.ProjectObject is StandaloneFrameworkInfo standalone && !string.IsNullOrEmpty(standalone.FrameworkLocation))
						standalone.Framework = _BspCache.LoadFramework(standalone.FrameworkLocation);
					else if (target.ProjectObject is EmbeddedFrameworkInfo framework)
					{
						if (info.ParentBSP?.ProjectObject is EmbeddedCMakeBSPInfo parentBsp && framework.FrameworkID != null)
						{
							if (framework.FrameworkType == EmbeddedFrameworkType.BSP)
								framework.Framework = parentBsp.BSP?.BSP?.Frameworks?.FirstOrDefault(f => f.ClassID == framework.FrameworkID || f.ID == framework.FrameworkID);
							else if (framework.FrameworkType == EmbeddedFrameworkType.EFP)
								framework.Framework = PluginServices.Packages.FindFramework(framework.FrameworkID);
						}
					}

					// A semicolon list of resource target names, for example "font;logo". Each
					// name has its own SOURCE_FILE, RESOURCE_HEADER and SECTION properties in the
					// cache.
					string ptoc = CMakeProperties.GetOptionalProperty(CMakeCache, target.CodeModelTarget.name, "REFERENCED_RESOURCES")?.Trim()?.NullIfEmpty();
					if (ptoc != null)
					{
						var l = new DirectoryName(target.SourceDirectory, DirectoryNameMapping.KeepAsIs);
						var refs = new List<EmbeddedResourceReference>();
						foreach (var v in ptoc.Split(';'))
						{
							EmbeddedResourceReference reference = null;
							string source = CMakeProperties.GetEncodedProperty(CMakeCache, v, "SOURCE_FILE");
							// Entries without SOURCE_FILE are skipped. Relative sources resolve
							// against the owner target's source directory.
							if (!string.IsNullOrEmpty(source))
							{
								reference = new EmbeddedResourceReference
								{
									TargetName = v,
									SourceFile = l.Create(CMakePathHelper.ToCMakePath(source)),
									Owner = target,
									ReferencedTarget = byName.GetOrDefault(v),
									ResourceHeader = CMakeProperties.GetEncodedProperty(CMakeCache, v, "RESOURCE_HEADER"),
									Section = CMakeProperties.GetEncodedProperty(CMakeCache, v, "SECTION")
								};
							}

							if (reference?.Owner != null)
								refs.Add(reference);
						}
						// ResourceReferences is assigned only when at least one entry is usable,
						// so an all-invalid list leaves the property as it was.
						if (refs.Count > 0)
							info.ResourceReferences = refs.ToArray();
					}
				}

				// Links an external target to its source target by name, using the map built in
				// the first pass.
				if (target.ProjectObject is GenericExternalTargetInfo gxti && !string.IsNullOrEmpty(gxti.TargetName))
					gxti.SourceTarget = byName.GetOrDefault(gxti.TargetName);
			}

			// An existing solution is kept while it is compatible with the new model. Only its
			// rescan flag is brought in line with this scan.
			if ((Solution as CMakeBasedSolution)?.CompatibleWith(model) != true)
				Solution = new CMakeBasedSolution(this, model);

			var cbs = Solution as CMakeBasedSolution;
			if (cbs.RescanRequested != rescan)
			{
				cbs.RescanRequested = rescan;
			}

			return FindStartupTarget();
		}
		catch (Exception ex)
		{
			// Any failure is logged and the base model is built instead, so a bad cache property
			// does not leave the project without targets.
			Logs.Plugin.LogServereError(ex, "Failed to build Embedded CMake target model");
			return base.BuildTargetModel(model, rescan, existingSolution, progress);
		}
	}

	public void ReconfigureProject(bool forceFullReconfiguration, LibraryReference bsp = null)
	{
		// Without an explicit BSP, the first configurable BSP in the project is used; having none
		// throws.
		if (bsp == null)
			bsp = AllLibraries.FirstOrDefault(t => t.ProjectObject is ConfigurableBSPInfo);

		var cfg = bsp?.ProjectObject as ConfigurableBSPInfo ?? throw new Exception("Failed to load the externally configurable project information");
		var importer = ReconfigurableProjectImporter.GetImporterForType(cfg.ConfiguratorID);
		var substitutions = ReconfigurableProjectImporter.GetStandardSubstitutions(importer);
		// A forced reconfiguration runs first. If it leaves the configurable project's timestamp
		// unchanged, the template rescan and reload below are skipped.
		if (forceFullReconfiguration)
		{
			DateTime timestamp = File.GetLastWriteTime(cfg.ConfigurableProjectPath);
			ReconfigurableProjectImporter.Reconfigure(importer, substitutions, cfg.ConfigurableProjectPath, ProjectReconfigurationReason.UserRequested, null);
			if (File.GetLastWriteTime(cfg.ConfigurableProjectPath) == timestamp)
			{
				Logs.Project.WriteLine($"Timestamp on {cfg.ConfigurableProjectPath} unchanged. The project will be be updated.");
				return;
			}
		}

		// The rescan, the reload with the stored profile and OnFilesChanged run in that order, so
		// the tree is refreshed only after the generated project is reloaded.
		ReconfigurableProjectImporter.Reconfigure(importer, substitutions, cfg.ConfigurableProjectPath, ProjectReconfigurationReason.RescanTemplates, null);
		ReconfigurableProjectImporter.ReloadGeneratedProject(importer, cfg.ConfigurableProjectPath, cfg.GeneratedProjectProfile);
		OnFilesChanged(false);
		MessageBoxHelper.ShowInfo("The project structure has been updated successfully.");
	}

	/// <summary>
	/// On top of the base check, a BSP is buildable only when standalone, and embedded frameworks
	/// never are.
	/// </summary>
	public override bool IsBuildableItem(ProjectTreeNode a)
	{
		if (!base.IsBuildableItem(a))
			return false;
		if (a.Context is LibraryReference t)
		{
			if (t.ProjectObject is EmbeddedCMakeBSPInfo bsp)
				return bsp.IsStandalone;
			if (t.ProjectObject is EmbeddedFrameworkInfo)
				return false;
		}
		return true;
	}

	public override bool IsVisibleInTree(ProjectTreeItem a)
	{
		if (a is LibraryReference t)
		{
			// Frameworks other than standalone ones are hidden from the tree. Everything else is
			// left to the base check.
			if (t.ProjectObject is EmbeddedFrameworkInfo && !(t.ProjectObject is StandaloneFrameworkInfo))
			{
				if (!(t.ProjectObject is EmbeddedCMakeBSPInfo bsp) || !bsp.IsStandalone)
					return false;
			}
		}
		return base.IsVisibleInTree(a);
	}

	/// <summary>
	/// Snippets use the $$TARGETNAME$$ and $$TARGETSOURCES$$ placeholders. The unit test template
	/// appears only while the experimental BSP unit testing feature is enabled.
	/// </summary>
	public override NewItem[] GetNewItemTemplates()
	{
		var l = new List<NewItem>
		{
			new NewItem
			{
				Name = "Embedded Executable",
				FileNameBase = "Executable",
				Type = NewItemType.Executable,
				Tag = new CMakeReconfigurationInfo
				{
					CMakeSnippet = "add_bsp_based_executable(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$\r\n\tGENERATE_BIN\r\n\tGENERATE_MAP)",
					SampleContent = "int main()\n{\n\tasm(\"nop\");\n\t//TODO: add your logic here\n\treturn 0;\n}\n",
				}
			},
			new NewItem
			{
				Name = "Embedded Static Library",
				FileNameBase = "StaticLibrary",
				Type = NewItemType.StaticLibrary,
				Tag = new CMakeReconfigurationInfo
				{
					CMakeSnippet = "add_bsp_based_library(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$)",
					SampleContent = "int $$TARGETNAME$$Function()\n{\n\treturn 123;\n}\n",
					SampleHeaderContent = "#pragma once\r\n\r\n#ifdef __cplusplus\r\nextern \"C\"\r\n{\r\n#endif\r\n\r\nint $$TARGETNAME$$Function();\r\n\r\n#ifdef __cplusplus\r\n}\r\n#endif\r\n\r\n"
				}
			}
		};

		l.AddRange(GetEncryptionTemplates());

		if (ProjectDiagnostics.EnableExperimentalFeature(ProjectDiagnostics.ExperimentalFeatures.EnableBSPEngineUnitTesting, false))
		{
			l.Add(new NewItem
			{
				Name = "Unit Test Executable",
				FileNameBase = "TestExecutable",
				Type = NewItemType.UnitTest,
				Tag = new UnitTestVisualGDBContributions(OnUnitTestItemCreated)
			});
		}
		return l.ToArray();
	}

	/// <summary>
	/// Directory lookup order: standalone BSP source, standalone framework location, the folder of
	/// the CMake file declaring an executable or library, then the base rule.
	/// </summary>
	public override string GetItemDirectory(LibraryReference c, string hint, bool flag)
	{
		if (c.ProjectObject is EmbeddedCMakeBSPInfo bi && bi.IsStandalone)
			return bi.SourceLocation;

		if (c.ProjectObject is StandaloneFrameworkInfo sf)
			return sf.FrameworkLocation ?? throw new Exception($"Could not locate the directory for {c.CodeModelTarget.name}");

		if ((c.ProjectObject is EmbeddedExecutableInfo) || (c.ProjectObject is EmbeddedLibraryInfo))
		{
			if (c.Statement?.Location.FilePath != null)
				return Path.GetDirectoryName(c.Statement.Location.FilePath);
		}

		return base.GetItemDirectory(c, hint, flag);
	}

	/// <summary>
	/// Only BSP and framework nodes accept added sources; every other node returns false.
	/// </summary>
	public override bool SupportsSourceAdding(ProjectTreeNode a)
	{
		if (a.Context is LibraryReference t)
		{
			if (t.ProjectObject is EmbeddedCMakeBSPInfo || t.ProjectObject is EmbeddedFrameworkInfo)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Copies a BSP or framework file into the first executable that uses the same BSP, then adds
	/// the copy directly to that executable and opens it.
	/// </summary>
	public override void AddExistingFileAsSource(ProjectTreeNode a)
	{
		var bsp = ((a.Context as LibraryReference)?.ProjectObject as EmbeddedCMakeTargetInfo)?.ParentBSP;
		if (bsp == null)
			throw new Exception($"Failed to locate the BSP corresponding to {a.FullPath}");

		var target = AllLibraries.FirstOrDefault(t => t.ProjectObject is EmbeddedExecutableInfo exe && exe.ParentBSP == bsp)
			?? throw new Exception($"No executables reference {bsp.CodeModelTarget.name}");

		var directory = Path.GetFullPath(target.SourceDirectory);
		var file = Path.Combine(directory, a.ItemFile.Name);
		string extra = null;
		// The prompt warns when a file of the same name already exists, because the copy below
		// overwrites it.
		if (File.Exists(file))
			extra = $"\r\nTHE ORIGINAL CONTENTS OF {file} WILL BE OVERWRITTEN.";
		if (!MessageBoxHelper.AskYesNo($"{a.ItemFile.Name} will be copied to {directory} and added directly to {target.CodeModelTarget.name} so that you can edit it.{extra}\r\nThe original file will be excluded from building. Proceed?"))
			throw new OperationCanceledException();

		File.Copy(a.FullPath, file, true);
		// The addition is grouped in a BatchChanges scope that ends right after the single call.
		using (var bp = new BatchChanges())
			BspProjectModel.AddFilesToProjectIfNecessary(target, new ProjectFileName[] { new DirectoryName(target.SourceDirectory, DirectoryNameMapping.ResolveToAbsolutePath).Create(a.ItemFile.Name) }, bp, null, FileAdditionMode.AddDirectly);

		PluginServices.VisualStudio.Interactions.OpenFile(file, -1, -1, EditorViewKind.Default);
	}

	/// <summary>
	/// Callback given to the unit test template in GetNewItemTemplates; it adds a test framework
	/// under the chosen name and location.
	/// </summary>
	private void OnUnitTestItemCreated(NewItemRunResult a)
	{
		BspProjectModel.AddNewTestFramework(a.FinalName, a.Location);
	}

	/// <summary>
	/// Maps each reference kind to its tree node class. References it does not recognise fall
	/// through to the base resolver.
	/// </summary>
	private class ProjectObjectFactory : ResolverBase
	{
		public override BindingResult CreateItemObject(ProjectItem item, ReferenceItem reference)
		{
			var project = (EmbeddedCMakeProject)item;

			if (reference is SourceFileReference sourceFile)
				return new SourceFileNode(item, sourceFile);

			if (reference is LibraryReference library)
			{
				var obj = library.ProjectObject;
				// Standalone frameworks are tested before embedded ones. Libraries with no
				// recognised object become plain LibraryNode entries.
				if (obj is StandaloneFrameworkInfo)
					return new StandaloneFrameworkNode(project, library);
				if (obj is EmbeddedFrameworkInfo)
					return new FrameworkNode(project, library);
				if (obj is EmbeddedExecutableInfo)
					return new ExecutableNode(project, library, false);
				return new LibraryNode(item, library, false);
			}

			if (reference is CMakeCodeModel.Folder folder)
				return new FolderNode(item, folder);
			if (reference is CMakeCodeModel.Dependency dependency)
				return new DependencyNode(item, dependency);
			if (reference is IncludeDirectoryReference includeDirectory)
				return new IncludeDirectoryNode(item, includeDirectory, this);
			if (reference is EmbeddedResourceReference resource)
				return new ResourceReferenceNode(project, resource);
			if (reference is GeneratedFileReference generatedFile)
				return new GeneratedFileNode(item, generatedFile, this);
			if (reference is ConfigurationFileReference configurationFile)
				return new ConfigurationFileNode(project, configurationFile);

			return base.CreateItemObject(item, reference);
		}
	}

	/// <summary>
	/// Pairs a project with a BSP alias name so the alias's cache properties can be read later.
	/// </summary>
	public struct BspAliasReference
	{
		readonly EmbeddedCMakeProject _Project;
		readonly string _Alias;

		public BspAliasReference(EmbeddedCMakeProject project, string alias)
		{
			_Project = project;
			_Alias = alias;
		}

		public override string ToString()
		{
			return _Alias;
		}

		/// <summary>
		/// Reads the ROOT property of the alias target from the current CMake cache; returns null
		/// when there is no project or cache.
		/// </summary>
		public string RootDirectory
		{
			get
			{
				var cache = _Project?.CMakeCache;
				if (cache == null)
					return null;
				return CMakeProperties.GetProperty(cache, _Alias, "ROOT");
			}
		}
	}

	/// <summary>
	/// Caches BSPs by BSPKey and framework packages by EFP.xml path for the lifetime of the
	/// project.
	/// </summary>
	private class BspCache
	{
		readonly Dictionary<BSPKey, LoadedBSP> _LoadedBSPs;
		readonly Dictionary<string, CachedFramework> _Frameworks;

		private class CachedFramework
		{
			public EmbeddedFramework Framework;
			public DateTime Timestamp;
		}

		public BspCache()
		{
			_LoadedBSPs = new Dictionary<BSPKey, LoadedBSP>();
			_Frameworks = new Dictionary<string, CachedFramework>();
		}

		/// <summary>
		/// Does nothing without a toolchain. Otherwise each key is loaded once and then reused; the
		/// MCU is looked up by MCUID in the loaded BSP.
		/// </summary>
		public void AssignBsp(LoadedToolchain toolchain, BSPKey key, EmbeddedCMakeBSPInfo bsp)
		{
			if (toolchain == null)
				return;

			var loadedBSP = _LoadedBSPs.GetOrInsert(key, k => PluginServices.Packages.LoadBSP(toolchain, key.ID, key.Location));
			if (loadedBSP == null)
				return;

			bsp.BSP = loadedBSP;
			bsp.MCU = loadedBSP.FindMCUByID(bsp.MCUID);
		}

		/// <summary>
		/// Returns null when the directory has no EFP.xml. A cached entry is reused only while the
		/// file's last-write time matches the stored one.
		/// </summary>
		public EmbeddedFramework LoadFramework(string location)
		{
			string file = Path.Combine(location, "EFP.xml");
			if (!File.Exists(file))
				return null;

			if (_Frameworks.TryGetValue(file, out var cached) && File.GetLastWriteTime(file) == cached.Timestamp)
				return cached.Framework;

			EmbeddedFramework framework = null;
			try
			{
				// Only the first framework in the package is used. A failed load is logged and
				// leaves the result null.
				framework = XmlTools.LoadObject<EmbeddedFrameworkPackage>(file).Frameworks.FirstOrDefault();
			}
			catch (Exception ex)
			{
				Logs.Plugin.LogServereError(ex, "failed to load " + file);
			}

			// Failures are cached too, so a broken file is not parsed again until its timestamp
			// changes.
			_Frameworks[file] = new CachedFramework { Framework = framework, Timestamp = File.GetLastWriteTime(file) };
			return framework;
		}
	}
}
