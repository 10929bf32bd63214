/*
 * Common base for embedded project frameworks that run locally, with no remote host, checkout or
 * debugging support. CreateProjectInstance asks the subclass for a configured MCU through
 * LoadConfiguredMcu and wraps it in an EmbeddedMemoryContext. That context later calls back into
 * LoadMemoryMap, which reads the linker script and falls back to the MCU definition. The MCU
 * definition file path comes from the project's embedded subsystem settings, read once in the
 * constructor, and TrySetMcuDefinitionFile writes a new path into the live CMake project model and
 * saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using CppProjectEngine.Interfaces;
using LanlaLix.Logic;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.TestEngine;
using VisualGDBProjectHelpers;

internal abstract class EmbeddedProjectBase2 : EmbeddedProject, ISubsystem, INodeProcessor, IDisposable, ITestFrameworkSource, TrivialProjectWrapper
{
    /// <summary>
    /// Exposed through MainSourceDirectoryExpression; it stays an unexpanded "$(ProjectDir)"
    /// expression unless a subclass assigns another through the protected setter.
    /// </summary>
    private string _mcuDefinitionFilePath = "$(ProjectDir)";

    private readonly string _frameworkName;

    /// <summary>
    /// Null when the project configuration is not embedded subsystem settings, which
    /// GetMcuDefinitionPath handles through its null-conditional check.
    /// </summary>
    private readonly ExternalEmbeddedProjectSubsystemSettings _settings;

    /// <summary>
    /// Called by CreateProjectInstance each time a project instance is built, so implementations
    /// should expect repeated calls.
    /// </summary>
    public abstract LoadedBSP.ConfiguredMCU LoadConfiguredMcu(PathSegments segments, object toolchain);

    public virtual void Dispose()
    {
    }

    public virtual void OnProjectTypeChanged(ProjectTypeSummary summary)
    {
    }

    public virtual void Process(PropertyPageList pages)
    {
        // Adds the shared property pages; overrides that replace this method lose them unless they
        // call the base.
        PropertyPageGuard.AddPages(pages);
    }

    public ToolchainType TargetPlatform => ToolchainType.Embedded;

    public string MainSourceDirectoryExpression
    {
        get
        {
            return this._mcuDefinitionFilePath;
        }

        protected set
        {
            this._mcuDefinitionFilePath = value;
        }
    }

    public string Caption
    {
        get
        {
            return this._frameworkName;
        }
    }

    public ZalmeZa.Commands.RemoteHostSettings RemoteHostSettings
    {
        get
        {
            return null;
        }
    }

    public ZalmeZa.Commands.RemoteHostSettings SecondaryRemoteHostSettings
    {
        get
        {
            return null;
        }
    }

    public bool IsRemote
    {
        get
        {
            return false;
        }
    }

    public void TryCheckOut(BuildEnvironment environment, bool force, out bool checkedOut)
    { 
        // Nothing is ever checked out, so callers always see false.
        checkedOut = false;
    }

    /// <summary>
    /// The project builds and debugs on this computer (no remote host settings), so the stub runs
    /// here too.
    /// </summary>
    public BSPEngine.IRemoteHostingContext GetDefaultConnectionParametersForEmbedded(DebugLaunchContext context)
    {
        return null;
    }

    public virtual ProcessorBase CreateProvider(PathSegments segments)
    {
        // Each call returns a new processor; no instance is shared between callers.
        return new ProcessSubsystem();
    }

    public virtual void OnSettingsApplied(ZalmeZa.Commands.RemoteHostSettings host, BuildEnvironment environment, SourceDirMapping sourceDirMapping, VisualGDBPropertySheet[] propertySheets)
    {
    }

    public virtual void OnPrepare(TestFrameworkSettings settings, SourceDirMapping sourceDirMapping)
    {
    }

    public void ConfigureToolchainTarget(PathSegments segments, ProjectConfiguration.ToolchainSelectionHolder configuration, ToolchainKey toolchainKey, BSPEngine.LoadedToolchain loadedToolchain)
    {
        // Restricts toolchain selection to embedded toolchains matching the loaded one and seeds
        // defaults from the given key.
        configuration.CreateController(new ToolchainFilter(ToolchainType.Embedded, loadedToolchain), ToolchainSelectionDefaults.FromKey(toolchainKey));
    }

    public System.Collections.Generic.IEnumerable<LaunchConfiguration> GetEmptyItems(PathSegments segments)
    {
        return null;
    }

    public System.Collections.Generic.IEnumerable<ProjectTarget2> GetEmptyDescriptors(PathSegments segments)
    {
        return null;
    }

    public virtual ITemplateProvider CreateProjectInstance(PathSegments segments, object toolchain)
    {
        // A new context is created on every call, and its MCU is loaded again each time through
        // the subclass.
        return new EmbeddedMemoryContext(this, LoadConfiguredMcu(segments, toolchain), segments);
    }

    public virtual ToolchainInfo GetLinkerOptions(PathSegments segments)
    {
        return segments.Toolchain;
    }

    protected EmbeddedProjectBase2(ProjectContext4 context)
    {
        // The settings object is captured here; later changes to the configuration's project
        // object are not seen by GetMcuDefinitionPath.
        this._settings = context.Configuration.Project as ExternalEmbeddedProjectSubsystemSettings;
    }

    public virtual string GetMcuDefinitionPath(PathSegments project)
    {
        // Empty and null paths are treated alike and both produce a null result.
        if (!string.IsNullOrEmpty(this._settings?.MCUDefinitionFile))
        {
            // Build-environment variables such as "$(ProjectDir)" are expanded here, so callers
            // receive a concrete path.
            return project.BuildEnv.ExpandVariables(this._settings.MCUDefinitionFile);
        }
        return null;
    }

    public bool TrySetMcuDefinitionFile(PathSegments project, string newFile, bool updateProject)
    {
        try
        {
            // The project is looked up by the saved settings file name in the active session; with
            // no session the lookup yields null and nothing is changed.
            BuildTarget3 buildTarget = AppHost.ActionRunner.ActiveSession?.FindProject(project.ProjectSettings.SavedFileName);
            CMakeProjectModel projectModel = (buildTarget as CMakeConfiguration2)?.Model;
            // Only CMake configurations carry a model that can be updated; other project kinds
            // fall through and still return true.
            if (projectModel != null)
            {
            	var settings = projectModel.ProjectSettings.Project as ExternalEmbeddedProjectSubsystemSettings; 
            	if(settings != null)
            	{
	                settings.MCUDefinitionFile = newFile;
	                // Saved only after the new file is stored in the settings, so the project
	                // is saved (and reloaded) with the new path.
	                buildTarget.Save();
                }
            }
            // True means no exception occurred, not that the file was stored: the project may have
            // been missing or of another kind.
            return true;
        }
        catch (Exception ex)
        {
            Exception e = ex;
            // Failures are shown to the user rather than rethrown, so the caller gets only false.
            Dialogs2.ShowException(e);
            return false;
        }
    }

    public bool SupportsDebugging
    {
        get
        {
            return false;
        }
    }

    public bool IsHidden
    {
        get
        {
            return false;
        }
    }

    public virtual CodeCoverageMode EmbeddedContextTypes
    {
        get
        {
            // Both real-time watch and code coverage are reported by default; subclasses override
            // to narrow this.
            return CodeCoverageMode.RealTimeWatchSupport | CodeCoverageMode.CodeCoverageSupport;
        }
    }

    public virtual NonInstrumentableFunctionCollection NonInstrumentableFunctions
    {
        get
        {
            return default(NonInstrumentableFunctionCollection);
        }
    }

    public virtual AdvancedMemoryMap LoadMemoryMap(LoadedBSP.ConfiguredMCU configuredMCU, LinkerScriptInfo linkerScriptInfo, PathSegments segments)
    {
        try
        {
            // A missing script is turned into an exception so it takes the same logging and
            // fallback path as a parse failure; a null linkerScriptInfo also fails inside this
            // block.
            if (!File.Exists(linkerScriptInfo.Path))
            {
                throw new FileNotFoundException("Missing " + linkerScriptInfo);
            }
            return LinkerScriptMemoryMap.Load(linkerScriptInfo.Path, linkerScriptInfo.SearchPath);
        }
        catch (Exception e)
        {
            Diagnostics2.Log.Error(e, "failed to load the embedded memory list from the linker script file");
        }
        // After any linker-script failure the MCU definition is used, and each missing link (no
        // configured MCU, no expanded MCU) ends in null rather than an exception.
        if (configuredMCU == null)
        {
            return null;
        }
        MCU expandedMCU = configuredMCU.ExpandedMCU;
        if (expandedMCU == null)
        {
            return null;
        }
        return expandedMCU.GetEffectiveMemoryMap();
    }

    public virtual TestFrameworkSettings CreateTestFramework(PathSegments segments, object toolchain, TestFrameworkDefinition testFramework)
    {
        return null;
    }
}
