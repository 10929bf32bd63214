/*
 * Supplies debugging for embedded projects. The constructor fixes the effective settings, folding
 * in a per-project debug method override, and rejects any project subsystem that is not an
 * EmbeddedProject. Those settings drive the rest: StartDebugSession passes them to the launch
 * customization, FindConfiguredDebugMethod resolves their debug method ID across several catalogs,
 * and the coverage and debug method properties read from them. Process adds the embedded property
 * pages behind edition checks, and GetArchitecture classifies a toolchain by its target triplet.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Debugging;

class EmbeddedDebugSubsystem : DebugSubsystemBase, INodeProcessor, IDisposable
{
    private readonly EmbeddedDebugSubsystemSettings settings;
    public readonly EmbeddedProject project;
    private readonly ManagedToolchain managedTC;

    public const string TracedSuffix = "_traced";

    public EmbeddedDebugSubsystem(ProjectContext4 context, EmbeddedDebugSubsystemSettings debugSettings, ISubsystem projectEngine, BuildSubsystemBase masterEngine, ManagedToolchain toolchain)
    {
        // The cast yields null when the debug preferences are of another type, so the ?. on the
        // next line skips any override in that case.
        var overriddenPrefs = context.ProjectSettings.Preferences.Debug as EmbeddedDebugSubsystemPreferences;

        if (overriddenPrefs?.OverriddenSettings != null)
        {
            // The settings object is cloned only when an override exists; otherwise the passed
            // settings are used as they are. DebugMethod is replaced only when the override
            // actually sets it.
            debugSettings = debugSettings.ShallowClone();
            if(overriddenPrefs.OverriddenSettings.DebugMethod != null)
                debugSettings.DebugMethod = overriddenPrefs.OverriddenSettings.DebugMethod.Value;
        }

        this.settings = debugSettings;
        this.managedTC = toolchain;
        project = projectEngine as EmbeddedProject;
        // Throwing here for non-embedded project kinds lets the other members use project without
        // null checks.
        if (project == null)
            throw new Exception("Embedded debugger can only be used with embedded projects!");
    }

    public static DebugArchitecture GetArchitecture(Toolchain toolchain)
    {
        if (toolchain != null)
        {
            // Checks run in the order ARM, ARM64, ESP32, and each tests the GNU target ID before
            // the compatible one. For example, "arm-none-eabi" gives ARM, while
            // "aarch64-linux-gnu" fails the "arm-" prefix and matches the second test. A null ID
            // counts as no match.
            if (toolchain.GNUTargetID?.StartsWith("arm-") == true || toolchain.CompatibleTargetID?.StartsWith("arm-") == true)
                return DebugArchitecture.ARM;
            if (toolchain.GNUTargetID?.StartsWith("aarch64-") == true || toolchain.CompatibleTargetID?.StartsWith("aarch64-") == true)
                return DebugArchitecture.ARM64;
            if (toolchain.GNUTargetID?.Contains("-esp32-") == true || toolchain.CompatibleTargetID?.Contains("-esp32-") == true)
                return DebugArchitecture.ESP32;
        }

        // Both a null toolchain and an unmatched ID end here.
        return DebugArchitecture.Unknown;
    }

    public void MapSourceDirectory(VisualGDBProjectHelpers.SourceDirMapping knownMapping)
    {
    }

    public void Dispose()
    {
    }

    public DebugSession3 CreateSessionFor(BuildEnvironment environment)
    {
        // Uses the project's own session creator when the project implements DebugSessionProvider
        // and returns one. Otherwise it falls back to a default session on the managed toolchain.
        return (project as DebugSessionProvider)?.CreateStartupCommandCreator(managedTC, environment) ?? new DefaultDebugSession(this.managedTC);
    }

    public IDebugCustomizationService StartDebugSession(DebugLaunchContext context, GDBSessionLaunchOptions launchOptions)
    {
        // An unsupported edition shows an error and then cancels the launch by throwing, so the
        // telemetry and session creation below are not reached.
        if (!EditionChecker.IsAvailable(EditionChecker.Edition.Embedded, false))
        {
            Dialogs2.ShowError("Your edition of VisualGDB does not support Embedded projects.");
            throw new OperationCanceledException();
        }

        Telemetry.LogSuccess("dbgEmbedded");
        return new MbedSettingsBase(context, settings, project, this, launchOptions, project.GetDefaultConnectionParametersForEmbedded(context));
    }

    public string ExtraLaunchArguments => null;

    /// <summary>
    /// Code coverage settings take precedence. The trace settings' directory is used only when the
    /// former is missing or has no directory, and the result is null if neither has one.
    /// </summary>
    public string CoverageReportDirectory => this.settings.CodeCoverage?.CoverageReportDirectory ?? settings.TraceSettings?.CoverageReportDirectory;
    public DebugMethodReference DebugMethod => settings.DebugMethod;

    public void Process(PropertyPageList pages)
    {
        PropertyPageGuard.AddDebugPages(pages);

        pages.Add(new VisualGDB.GUI.Portable.PropertyPages.Embedded.EmbeddedDebugPropertyPage.Stub());
        pages.Add(new VisualGDB.GUI.Portable.PropertyPages.Embedded.EmbeddedDebugPropertyPage2.Stub());
        if (EditionChecker.IsAvailable(EditionChecker.Edition.RealtimeWatch, false))
            AppHost.ActionRunner.Current.AddPropertyPages(pages);

        if (EditionChecker.IsAvailable(EditionChecker.Edition.RealtimeWatch, false))
        {
            // This local project comes from the page context, not from the field of the same name.
            var project = pages.Context?.GetSubsystem<EmbeddedProject>(false);
            if (project != null)
            {
                // Each page is added only if its capability bit is set in the project's context
                // mask, and both can be added.
                var contextMask = project.EmbeddedContextTypes;
                if ((contextMask & CodeCoverageMode.RealTimeWatchSupport) != 0)
                    pages.Add(new VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings.DynamicAnalysisSettingsPageController.Stub());
                if ((contextMask & CodeCoverageMode.CodeCoverageSupport) != 0)
                    pages.Add(new VisualGDB.Common_GUI.WPF.Property_pages.Embedded.EmbeddedCodeCoveragePropertyPage.Stub());
            }
        }
    }

    public ConfiguredDebugMethod FindConfiguredDebugMethod(PathSegments resourceManager, LoadedBSP.ConfiguredMCU mcu)
    {
        // Lookup order is the MCU's BSP, the system BSP, a DebugSessionProvider subsystem, the
        // framework catalog for the BSP, and then the action runner's list for the MCU. The first
        // match by ID wins.
        var method = mcu.BSP.FindDebugMethodByID(settings.DebugMethod.ID);
        if (method == null)
            method = BspRegistry.SystemBSP.FindDebugMethodByID(settings.DebugMethod.ID);
        if (method == null)
        {
            var provider = resourceManager.GetSubsystem<DebugSessionProvider>(false);
            if (provider != null)
                method = provider.FindDebugMethodByID(settings.DebugMethod);
        }

        if (method == null && mcu != null)
        {
            // A null catalog result is treated as an empty list.
            foreach (var d in AppHost.FrameworkCatalog.GetDebugMethodsFor(mcu.BSP) ?? new List<LoadedBSP.LoadedDebugMethod>())
                if (d.Method.ID == settings.DebugMethod.ID)
                {
                    method = d;
                    break;
                }

            if (method == null)
            {
                var possibleMethods = new List<LoadedBSP.LoadedDebugMethod>();
                AppHost.ActionRunner.Current.GetDebugMethodsForMCU(mcu, possibleMethods);
                
                foreach (var d in possibleMethods)
                    if (d.Method.ID == settings.DebugMethod.ID)
                    {
                        method = d;
                        break;
                    }
            }
        }

        // Returns null when no source knows the ID.
        if (method == null)
            return null;

        // Pairs the found method with the stored reference and a factory that makes a
        // GdbStubDebugMethodController for it.
        return new ConfiguredDebugMethod(method, settings.DebugMethod, cd => new GdbStubDebugMethodController(cd));
    }

    /// <summary>
    /// Applies what the embedded debug pages left pending (the Dynamic Analysis page's
    /// EmbeddedFrameworkChanges) once the project's settings are saved.
    /// </summary>
    public TemplateOptions CreateDebugInfoProvider(ProjectConfiguration configuration, ITemplateProvider templateProvider, BuildSettingsProvider buildSettings, object controlData)
    {
        return new PendingChangesApplier();
    }

    /// <summary>
    /// The framework changes go to the project's framework set, as BuildManager.SetBuildInfo hands
    /// its test framework on: the embedded project subsystem applies them and saves its profile.
    /// </summary>
    class PendingChangesApplier : TemplateOptions
    {
        /// <summary>
        /// Supplies a fresh EmbeddedFrameworkChanges as the state object later passed to
        /// ApplyState.
        /// </summary>
        public object CreateState() => new VisualGDB.Backend.Subsystems.Project.EmbeddedFrameworkChanges();

        public void ApplyState(BuildManager manager, object state)
        {
            // Forwards the state only when the project subsystem data is an EmbeddedFrameworkTool.
            // Otherwise, including when the context is not a ProjectConfiguration, the state is
            // dropped.
            var project = (manager.Context as ProjectConfiguration)?.GetSubsystemData(SubsystemKind.Project);
            if (project is VisualGDB.Backend.Subsystems.Project.EmbeddedFrameworkTool)
                project.ApplyState(manager, state);
        }

        public void Dispose()
        {
        }
    }
}
