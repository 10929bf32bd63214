/*
 * Finds, checks and installs SDK checkouts, either per version under a checkout root held in
 * settings or through a framework manager for testing packages, and reports missing pieces when a
 * project loads. NrfConnectPackageCheck runs at load time, judges a checkout through
 * GetSourceDescriptor and GetInstallationState, and binds MissingSdkPrompt or MissingPythonPrompt
 * messages. Choosing Install on a prompt downloads Python or calls GetOrInstallSdk in Reinstall
 * mode, then asks for a retry. An install writes the version file last, so a checkout counts as
 * Complete only when its Python environment initializes and that file matches the version.
 */
using System;
using System.Collections.Generic;
using System.IO;

using VisualGDB.Backend.ProjectLoadChecks;

static partial class NrfConnectSdk
{
    /// <summary>
    /// Name of the file in a checkout root that holds the version string written at the end of an
    /// install; GetInstallationState compares its whole text to the requested version.
    /// </summary>
    private const string ProductVersionsListFile = "NRFConnectVersion.txt";
    public const string RepositoryUrl = "https://github.com/NordicPlayground/fw-nrfconnect-nrf";

    /// <summary>
    /// Fixed folder under the application data directory; the per-version checkouts handled here
    /// live instead under the root taken from settings.
    /// </summary>
    public static string SdkRootDirectory
    {
        get
        {
            return Path.Combine(AppHost.DataDirectory, "NRFConnect");
        }
    }

    /// <summary>
    /// Maps a version to its folder directly under the configured checkout root, e.g. root C:\ncs
    /// and version v2.0 give C:\ncs\v2.0; a null version or an empty root gives the default
    /// location.
    /// </summary>
    static SdkLocation GetSourceDescriptor(string version)
    {
        if (version == null)
            return default(SdkLocation);

        var nrfconnectRootDir = AppHost.ActionRunner.Settings.Embedded.Other.NRFConnectCheckoutDirectory;
        if (string.IsNullOrEmpty(nrfconnectRootDir))
            return default(SdkLocation);

        return new SdkLocation(Path.Combine(nrfconnectRootDir, version));
    }

    /// <summary>
    /// Builds an SdkState from two independent tests, so callers that need a usable checkout
    /// compare the result against Complete rather than testing a single bit.
    /// </summary>
    static SdkState GetInstallationState(SdkLocation descriptor, String version)
    {
        // An invalid descriptor or a missing folder returns None before any Python lookup is made.
        if (!descriptor.IsValid || !Directory.Exists(descriptor.Path))
            return SdkState.None;
        var state = SdkState.None;

        if (Directory.Exists(descriptor.PythonEnvironmentDirectory))
        {
            // The checkout bit is set only when a matching Python is found and its environment
            // initializes against the requirements manifest with InitializeMode.None.
            var environment = PythonLocator.Instance.FindEnvironment(new NrfConnectPythonClient(version));
            if (environment?.Initialize(descriptor.PythonEnvironmentDirectory, descriptor.RequirementsManifest, PythonEnvironment.InitializeMode.None) != null)
                state |= SdkState.CheckoutPresent;
        }

        var verPath = Path.Combine(descriptor.Path, ProductVersionsListFile);
        // The match is exact text equality, so a file holding v2.0 plus a trailing newline does
        // not match v2.0; a match together with the environment bit gives 1 | 2 = Complete.
        if (File.Exists(verPath) && File.ReadAllText(verPath) == version)
            state |= SdkState.VersionMatches;
        return state;
    }

    /// <summary>
    /// Resolves the GPerf auxiliary package to an executable path, passing force through; the
    /// install path calls it with true once the checkout step completes.
    /// </summary>
    public static string GetSdkSummary(bool force)
    {
        return PackageInstaller.AuxiliaryPackages.GPerf.Resolve(force, false, PackageInstaller.PathMode.Executable);
    }

    /// <summary>
    /// Returns the SDK location for a version, installing it when asked; a null version always
    /// yields the default location.
    /// </summary>
    public static SdkLocation GetOrInstallSdk(string desiredVersion, bool testingPackage, InstallMode mode = InstallMode.Default)
    {
        if (desiredVersion == null)
            return default(SdkLocation);

        // Testing packages come from the framework manager: a lookup that throws is retried once,
        // with an install in between only in Reinstall mode, and a second failure propagates to
        // the caller.
        if (testingPackage)
        {
            var manager = AppHost.FrameworkCatalog.NrfTools;
            try
            {
                return new SdkLocation(manager.GetSdkDirectory(desiredVersion));
            }
            catch (Exception)
            {
                if (mode == InstallMode.Reinstall)
                    manager.InstallSdk(desiredVersion);
                return new SdkLocation(manager.GetSdkDirectory(desiredVersion));
            }
        }
        else
        {
            String rootDir;
            // Without a configured root, Default mode returns quietly while Reinstall and Verify
            // ask the user for one and save it to settings; an empty answer throws
            // OperationCanceledException.
            if (String.IsNullOrEmpty(AppHost.ActionRunner.Settings.Embedded.Other.NRFConnectCheckoutDirectory))
            {
                if (mode == InstallMode.Default)
                    return default(SdkLocation);

                rootDir = AppHost.GUIService.CommonDialogs.AskForString("Select root NRFConnect SDK directory",
                    "Please specify a directory where VisualGDB will download NRFConnect SDKs. The directory must be located under the same drive letter as the rest of your projects.", null,
                    "Directory", null);

                if (String.IsNullOrEmpty(rootDir))
                    throw new OperationCanceledException();

                AppHost.ActionRunner.Settings.Embedded.Other.NRFConnectCheckoutDirectory = rootDir;
                AppHost.ActionRunner.Settings.Save();
            }

            var dst = GetSourceDescriptor(desiredVersion);
            // A Complete checkout is returned unless a reinstall is forced; for Default and Verify
            // an incomplete checkout yields the default location, so only Reinstall goes on to
            // download.
            if (GetInstallationState(dst, desiredVersion) == SdkState.Complete && mode != InstallMode.Reinstall)
                return dst;

            if (mode != InstallMode.Reinstall)
                return default(SdkLocation);

            // Python is set up against the initial manifest with initialization skipped; the
            // requirement actions for the requirements manifest are queued after the checkout
            // steps.
            var handler = PythonLocator.Instance.EnsurePython(new NrfConnectPythonClient(desiredVersion)).Initialize(dst.PythonEnvironmentDirectory, dst.InitialManifest, PythonEnvironment.InitializeMode.Skip);
            var steps = new List<ActionStep>();

            steps.AddRange(handler.GetRepairAction());

            string westInitCompleted = Path.Combine(dst.Path, "WestInitCompleted.txt");
            // The marker is written when init completes, so a later reinstall over the same folder
            // skips re-initializing the repository.
            if (!File.Exists(westInitCompleted))
            {
                // Double quotes are stripped from the version before it is wrapped in quotes as
                // the manifest revision, so it stays a single argument.
                var init = handler.ScriptCommand("west", "init -m " + RepositoryUrl + " --mr \"" + desiredVersion.Replace("\"", "") + "\"", dst.Path, null);
                steps.Add(new ActionStep("Initializing west repository", init)
                {
                    OnCompleted = progress => File.WriteAllText(westInitCompleted, "done")
                });
            }
            var update = handler.ScriptCommand("west", "update", dst.Path, null);
            steps.Add(new ActionStep("Checking out files", update)
            {
                OnCompleted = progress => GetSdkSummary(true)
            });

            var manifest = dst.RequirementsManifest;
            steps.AddRange(handler.GetRequirementActions(manifest));
            // The queued steps run in order: repair, optional init, update, then requirement
            // installs.
            ProgramRunner.InstallPackages(steps, "Cloning the NRFConnect SDK", "Failed to clone the NRFConnect SDK", true, GitPathLocator.ReportError, null);
            handler.SaveCacheAfterInitialization(manifest);
            // Written after every earlier step here has returned, so GetInstallationState sees a
            // matching version only for a checkout that got this far.
            File.WriteAllText(Path.Combine(dst.Path, ProductVersionsListFile), desiredVersion);

            return dst;
        }
    }

    private partial class MissingPythonPrompt : RepairPromptBase
    {
        private readonly NrfConnectPythonClient toolchain;
        private readonly ProjectRepairPrompt prompt;

        /// <summary>
        /// The key of the missing-Python report: the same for every load, so that it stands once.
        /// </summary>
        public struct PromptKind
        {
        }

        /// <summary>
        /// Builds a fixed Install/Ignore prompt once and keeps the Python client for the later
        /// download.
        /// </summary>
        public MissingPythonPrompt(NrfConnectPythonClient toolchain)
        {
            prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package,
                "The this computer is missing a Python installation required to build this project.", "Install", "Ignore");
            this.toolchain = toolchain;
        }

        #region ProjectRepairPrompt

        public string Title => "Missing Python";

        public ProjectRepairPrompt Prompt => prompt;

        /// <summary>
        /// Only an explicit negative YesNoOption declines; a null or non-YesNoOption parameter
        /// counts as accepting, downloads Python and asks for a retry.
        /// </summary>
        public void ApplyResolution(RepairContext context, object parameter)
        {
            var option = parameter as YesNoOption;
            if (option != null && !option.Value)
                return;

            PythonLocator.Instance.DownloadPython(toolchain);
            context.SetResult(PromptResult.Retry);
        }
        #endregion ProjectRepairPrompt
    }

    #region Alternativ Can_Install_Package

    /// <summary>
    /// testingPackage chooses which of the two install paths in GetOrInstallSdk the resolution
    /// takes.
    /// </summary>
    private class MissingSdkPrompt : RepairPromptBase
    {
        private string version;
        private readonly bool testingPackage;
        private readonly ProjectRepairPrompt prompt;

        public MissingSdkPrompt(string version, bool testingPackage = false)
        {
            this.version = version;
            this.testingPackage = testingPackage;
            prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Package, "This computer is missing NRFConnect SDK " + this.version + ".", "Install", "Ignore");
        }

        #region ProjectRepairPrompt

        public string Title => "Missing NRFConnect " + version;

        public ProjectRepairPrompt Prompt => prompt;

        /// <summary>
        /// Accepting runs a forced reinstall, which may ask for a checkout root and throw
        /// OperationCanceledException if none is given, then requests a retry.
        /// </summary>
        public void ApplyResolution(RepairContext context, object parameter)
        {
            var option = parameter as YesNoOption;
            if (option != null && !option.Value)
                return;

            NrfConnectSdk.GetOrInstallSdk(version, testingPackage, InstallMode.Reinstall);
            context.SetResult(PromptResult.Retry);
        }
        #endregion ProjectRepairPrompt

        /// <summary>
        /// Key passed to Bind for a missing SDK, carrying the version it concerns.
        /// </summary>
        public struct SdkVersionArgs
        {
            public string Version;
        }
    }
    #endregion Alternativ Can_Install_Package

    /// <summary>
    /// Load-time check that binds a warning through the context for a missing Python environment or
    /// SDK version.
    /// </summary>
    public class NrfConnectPackageCheck : IResolver2
    {
        public CheckOutcome Resolve(IDataSourceContext context)
        {
            // A common settings flag switches the whole check off.
            if (!AppHost.ActionRunner.Settings.Common.ProjectLoadChecks.CheckNRFConnectPackages)
                return CheckOutcome.Skipped;

            VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.NRFConnectSettings settings =
(context.Project.Configuration.Build as VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings)?.ProjectModeSettings.EffectiveExtension as VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.NRFConnectSettings;

            // settings can be null here if the project is not in NRFConnect mode, and the
            // version is then null.
            string originalVersion = settings?.SDKVersion;

            // Projects whose toolchain identity is SdkToolchain only test that the framework
            // manager can locate the version; Python is not checked for them.
            if (context.Project.Toolchain?.Identity is ToolchainList.SdkToolchain)
            {
                if (originalVersion != null)
                {
                    var manager = AppHost.FrameworkCatalog.NrfTools;

                    try
                    {
                        // Only a thrown exception matters here; the returned directory is
                        // discarded.
                        manager.GetSdkDirectory(originalVersion);
                    }
                    catch (Exception)
                    {
                        context.Bind(new MissingSdkPrompt.SdkVersionArgs() { Version = originalVersion }, MessageKind.Warning, new MissingSdkPrompt(originalVersion, true), MessageOptions.Default);
                    }
                }
            }
            else
            {
                // The client is built even for a null version, so the Python check also runs for
                // projects without SDK settings.
                var defaultToolchain = new NrfConnectPythonClient(settings?.SDKVersion);

                if (PythonLocator.Instance.FindEnvironment(defaultToolchain) == null)
                    context.Bind(default(MissingPythonPrompt.PromptKind), MessageKind.Warning, new MissingPythonPrompt(defaultToolchain), MessageOptions.Default);

                if (originalVersion != null)
                {
                    // Anything short of Complete, such as a present environment with a stale
                    // version file, raises the missing-SDK prompt.
                    if (GetInstallationState(GetSourceDescriptor(originalVersion), originalVersion) != SdkState.Complete)
                    {
                        context.Bind(new MissingSdkPrompt.SdkVersionArgs()
                        { Version = originalVersion }, MessageKind.Warning, new MissingSdkPrompt(originalVersion, false), MessageOptions.Default);
                    }
                }
            }
            return CheckOutcome.Done;
        }
    }

    /// <summary>
    /// Bit flags; Complete is CheckoutPresent and VersionMatches together.
    /// </summary>
    [Flags]
    private enum SdkState
    {
        None = 0,
        CheckoutPresent = 1,
        VersionMatches = 2,
        Complete = 3,
    }

    /// <summary>
    /// In GetOrInstallSdk, Default never prompts or installs, Verify may prompt for a root but
    /// never installs, and Reinstall prompts and reruns the install even over a Complete checkout.
    /// </summary>
    public enum InstallMode
    {
        Default = 0,
        Reinstall = 1,
        Verify = 2,
    }
}
