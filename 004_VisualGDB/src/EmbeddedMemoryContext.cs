/*
 * Bundles a project framework, one configured MCU and the path segments it was created for, and
 * serves them to the template and build-settings interfaces. Memory maps are not computed here:
 * GetMemoryMap hands the stored MCU and segments back to the framework's LoadMemoryMap. Most
 * template and state members are empty or return null, so derived classes supply real behaviour by
 * overriding the virtual ones. Framework changes reach ApplyState through
 * ApplyProjectConfigurationChanges.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using CppProjectEngine.Reconstructed;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.UserProjectTemplate;

internal class EmbeddedMemoryContext : EmbeddedFrameworkTool, ITemplateProvider, IBuildSettingsProvider, IDisposable
{
    private readonly EmbeddedProjectBase2 _framework;

    private readonly PathSegments _segments;

    private readonly LoadedBSP.ConfiguredMCU _mcu;

    public EmbeddedMemoryContext(EmbeddedProjectBase2 framework, LoadedBSP.ConfiguredMCU mcu, PathSegments segments)
    {
        this._mcu = mcu;
        this._framework = framework;
        this._segments = segments;
    }

    public LoadedBSP.ConfiguredMCU Mcu
    {
        get
        {
            return this._mcu;
        }
    }

    public LoadedBSP.LoadedMCU ConfiguredMCU
    {
        get
        {
            // Null when no configured MCU was supplied, since the MCU may be missing for a project
            // without a usable definition.
            return this._mcu?.MCU;
        }
    }

    public Dictionary<string, string> MCUConfiguration
    {
        get
        {
            // Same null rule as ConfiguredMCU: no configured MCU means no configuration
            // dictionary.
            return this._mcu?.Configuration;
        }
    }

    public virtual AdvancedMemoryMap GetMemoryMap(LinkerScriptInfo linkerScriptInfo)
    {
        // The framework tries the linker script first and falls back to the MCU's own memory map,
        // so the MCU passed here matters only when the script cannot be loaded.
        return this._framework.LoadMemoryMap(Mcu, linkerScriptInfo, this._segments);
    }

    public virtual ConfiguredFrameworkSet FrameworkSettings
    {
        get
        {
            return null;
        }
    }

    public virtual void ApplyState(BuildManager manager, object context)
    {
    }

    /// <summary>
    /// The pages' framework changes are applied as the configuration's own pending state.
    /// </summary>
    public void ApplyProjectConfigurationChanges(EmbeddedFrameworkChanges changes, object context)
    {
        // The context goes in as the manager, becoming null when it is not a BuildManager, and the
        // changes go in as the state object.
        ApplyState(context as BuildManager, changes);
    }

    public virtual object CreateState()
    {
        return null;
    }

    public RawGCCSpecs ReadGccSpecs(ConfigureOptions options)
    {
        // Runs a toolchain test with no extra inputs and keeps only its raw GCC specs, discarding
        // the rest of the result.
        return BspContext.RunToolchainTest(options, null, null).RawSpecs;
    }

    public void Dispose()
    {
    }

    public UserProjectTemplate CreateProjectTemplate(BuildConfig config, BuildSettingsProvider provider, TemplateOptions options)
    {
        // Always throws, so callers must not offer template creation for this context.
        throw new NotImplementedException("Project templates are not supported for ESP-IDF projects yet.");
    }

    public System.Collections.Generic.IEnumerable<ConfigurationFileTemplate> GetConfigurationFiles()
    {
        return null;
    }

    public virtual void OnEnvironmentChanged(System.Collections.Generic.Dictionary<string, string> environment)
    {
    }
}
