/*
 * Fits an ESP-IDF environment into the build-settings-provider contract, where most members report
 * no support or return null, default or empty results. The constructor keeps the path segments and
 * settings provider that GetEnvironment uses to build an EspIdfToolchain. Project state moves in
 * two steps: CreateState hands out a fresh ProjectState snapshot, and ApplyState later forwards
 * that snapshot's a member to the command handler when it is set.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.UserProjectTemplate;
using VisualGDBExtensibility;

class EspIdfEnvironmentSubsystem : BuildSettingsProvider, IBuildSettingsProvider, IDisposable
{
    PathSegments m_Segments;
    SettingsProvider m_SettingsProvider;
    CheckoutLocator m_CheckoutLocator;
    readonly McuCommandHandler m_CommandHandler;

    public EspIdfEnvironmentSubsystem(PathSegments segments, SettingsProvider settingsProvider, CheckoutLocator checkoutLocator, ITemplateProvider templateProvider)
    {
        m_Segments = segments;
        m_SettingsProvider = settingsProvider;
        m_CheckoutLocator = checkoutLocator;
        // The template provider must be a McuCommandHandler; any other type makes this cast throw
        // InvalidCastException during construction.
        m_CommandHandler = (McuCommandHandler)templateProvider;
    }

    public EspIdfToolchain GetEnvironment()
    {
        // EspIdfToolchain is a struct, so each caller gets its own copy of the returned settings.
        return m_SettingsProvider.CreateEnvironment(m_Segments);
    }

    public bool SupportsCleaning => false;
    public bool SupportsRebuild => false;
    public bool IsEnabled => true;
    public VisualGDB.Backend.NewToolchainEngine.ManagedToolchain Toolchain => null;

    public bool SupportsManagedToolchain => false;

    /// <summary>
    /// No managed toolchain, so there is no compiler to read specs from.
    /// </summary>
    public CppProjectEngine.Reconstructed.RawGCCSpecs ReadGccSpecs(ITemplateProvider templates) => null;

    public void AddBuildFlagValues(IEnumerable<string> names, ref object snapshot)
    {
    }

    public void AddBuildFlags(BuildFlagDefinition flag, string value, ref object snapshot)
    {
    }

    public void ApplyState(BuildManager manager, object snapshot)
    {
        // A null snapshot, or one of another type, becomes null here, and the null-conditional
        // check then skips the handler without error.
        ProjectState state = snapshot as ProjectState;
        if (state?.a != null)
            m_CommandHandler.Handle(state.a);
    }

    public object CreateState()
    {
        return new ProjectState();
    }

    public void Dispose()
    {
    }

    public BuildSettingsTemplate CreateBuildSettings(BuildConfig config, TemplateOptions options)
    {
        // Every call throws, so callers must not ask this subsystem for build settings.
        throw new NotSupportedException();
    }

    public BuildState GetDefaultBuildState()
    {
        return default(BuildState);
    }

    public ConfigurationExport GetToolFlagsInfo()
    {
        return default(ConfigurationExport);
    }

    public void ConfigureBuildSettings(string name, string guid, BuildSubsystemSettingsBase data)
    {
    }

    public CompilerInfo GetCompilerInfo()
    {
        return null;
    }
}
