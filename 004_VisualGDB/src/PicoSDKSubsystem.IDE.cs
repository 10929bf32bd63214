/*
 * Integrates Raspberry Pi Pico SDK projects into the CMake project subsystem. Before each build it
 * reads the SDK directory from the PICO_SDK_PATH cache variable, and later steps rely on that
 * directory: header discovery adds SDK source folders, and the SDK patcher edits files there. It
 * picks the startup target from the project tree while skipping pico_sdk targets. It also adds PIO
 * file support, picks GDB from the SDK toolchain, offers a top bar that patches the SDK and
 * reloads the project, and handles the UF2 flashing and picotool tree commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Integration.RaspberryPi.Project;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi;
using VendorSDKManager.Backend.PicoSDK;
using CppProjectEngine.Interfaces;
using GardaTec.Dialogs;
using GardaTec.Terminal;
using ZalmeZa.Documents;
using VisualGDB.Common_GUI.WPF;

/// <summary>
/// CMake project subsystem for Pico SDK projects, holding the Pico settings extension and the SDK
/// directory found at build time.
/// </summary>
internal class PicoSDKProjectSubsystem : CMakeProject
{
    /// <summary>
    /// Pico settings extension passed in by the constructor.
    /// </summary>
    PicoSDKSettingsExtension RPiSettings;
    /// <summary>
    /// Backing field for SdkDirectory; it stays null until OnBeforeBuild finds PICO_SDK_PATH.
    /// </summary>
    string _SdkDirectory;

    public PicoSDKProjectSubsystem(CMakeProjectService host, VisualGDB.VisualGDBProjectSettings2 VisualGDBProjectSettings, PicoSDKSettingsExtension rpi)
        : base(host, VisualGDBProjectSettings)
    {
        RPiSettings = rpi;
        // Debugging always builds the project first.
        ForceBuildBeforeDebug = true;
        SourceFileSettings = new NodeRendererFactory();
    }

    protected override CMakeEditManager CreateTargetTracker()
    {
        return new PicoCMakeProjectSubsystem(this);
    }

    public static bool IsPicoSdkProject(ProjectModel2.CMakeConfig Type)
    {
        return Type?.Name == "pico_sdk";
    }

    /// <summary>
    /// Reuses the current RaspberryPiFolder root when UpdateFilter accepts the new model, and
    /// otherwise builds a new root. The startup target is the candidate whose name matches
    /// ProjectModeSettings.StartupTarget, otherwise the first executable, otherwise null.
    /// </summary>
    protected override CMakeTargetItem UpdateTargetModel(ProjectModel2 Project, bool allowExecutables, ProjectStateData LoadingInfo, CMakeConfiguration cmakeCache)
    {
        if ((RootNode as RaspberryPiFolder)?.UpdateFilter(Project) != true)
            RootNode = new RaspberryPiFolder(this, Project);

        var srh = RootNode as RaspberryPiFolder;
        // The flag is written only when it differs from allowExecutables.
        if (srh.IsFailed != allowExecutables)
            srh.IsFailed = allowExecutables;

        // Targets whose project is named pico_sdk are never offered as startup targets.
        var candidates = EnumerateTargets(RootNode).Where(x => !IsPicoSdkProject(x.Target?.Project)).ToArray();

        var startupTarget = candidates.FirstOrDefault(x => CMakeTargetItem.GetTargetName(x.Target) == ProjectModeSettings.StartupTarget);
        if (startupTarget == null)
            startupTarget = candidates.FirstOrDefault(x => x.IsExecutable);

        return startupTarget;
    }

    public string SdkDirectory
    {
        get { return _SdkDirectory; }
        private set { _SdkDirectory = value; }
    }

    protected override void OnBeforeBuild(CMakeConfiguration configuration, BuildEnvironment2 environment)
    {
        base.OnBeforeBuild(configuration, environment);
        // PICO_SDK_PATH comes from the configured CMake variables, and a found value is normalized
        // to a full path. Header discovery and SDK patching both depend on this value.
        string sdkPath = configuration.Variables?.FirstOrDefault(x => x.VariableName == "PICO_SDK_PATH").Value;
        if (sdkPath != null)
            sdkPath = NativePath.GetFullPathOrNull(sdkPath);
        SdkDirectory = sdkPath;
    }

    protected override void FillDebugInfo(IDELevelProjectInfoForDebugging info, BuildConfigurationBase context, CMakeTargetItem target)
    {
        base.FillDebugInfo(info, context, target);
    }

    protected override void OnHeaderDiscoveryTarget(ProjectModel2.ProjectTarget target, string directory, ref CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode mode, ref string[] directories)
    {
        base.OnHeaderDiscoveryTarget(target, directory, ref mode, ref directories);
        // Nothing changes when discovery is off or the SDK path is unknown. If the base left no
        // directories, the target's own directory is used as a seed.
        if (mode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None && SdkDirectory != null)
        {
            if (directories.IsNullOrEmpty() && !directory.IsNullOrEmpty())
                directories = new[] { directory };

            // Each folder that holds an SDK source file is added once, and duplicates are compared
            // without regard to case.
            var sdkDirectories = target.SourceFilePaths.Where(x => IsSdkEntry(x)).Select(x => Path.GetDirectoryName(x.FilePath)).Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
            directories = directories.EnsureNotNull().Concat(sdkDirectories).Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
        }
    }

    private bool IsSdkEntry(ComponentEntry entry)
    {
        try
        {
            // Any exception from the path comparison makes the entry count as outside the SDK.
            if (SdkDirectory != null && PathUtil.IsSameOrContainedIn(entry.FilePath, SdkDirectory, PathSemanticsFlags.Default))
                return true;
        }
        catch { }
        return false;
    }

    public override void AddNewItemSources(object node, List<AddNewProjectItemWindow.Item> items)
    {
        base.AddNewItemSources(node, items);
        // The PIO template is offered only on target nodes. For a target named blink it proposes
        // blink.pio, which has a .program of the same name, an endless jmp loop, and an empty
        // c-sdk block.
        if (node is ProjectModel2.ProjectTarget target)
        {
            items.Add(new AddNewProjectItemWindow.Item
            {
                Name = "Raspberry Pi PIO File",
                FileNameBase = Path.GetFileNameWithoutExtension(target.RawModel.name) + ".pio",
                Type = AddNewProjectItemWindow.ItemType.GenericFile,
                Tag = new FileTemplate { Contents = ".program " + target.RawModel.name + "\r\nloop:\r\n\tjmp loop\r\n\r\n% c-sdk {\r\n //TODO: Add C/C++ code here that should be copied to the generated header file\r\n%}\r\n" }
            });
        }
    }

    protected override void FillProjectInfo(IDELevelProjectInfoForDebugging info, BuildConfigurationBase context)
    {
        base.FillProjectInfo(info, context);
        // The names of the PIO header generators become extra CMake dependencies.
        if (info.CMakeInfo != null)
            info.CMakeInfo.ExtraDependencies = PioFiles.Select(x => x.Name).ToArray();

        // GDB is overridden only for the SDK-managed toolchain and only when the matching GDB
        // exists. Otherwise the default GDB remains in use.
        if (Context?.Toolchain?.Identity is PicoSdkToolchainProvider.PicoSdkManagedToolchain)
        {
            string gdbPath = FindGdbPath();
            if (gdbPath != null)
                info.GDBExecutableOverride = gdbPath;
        }
    }

    /// <summary>
    /// The GDB beside the C compiler that CMake configured the project with (the SDK toolchain's,
    /// as PICO_TOOLCHAIN_PATH gave it): "arm-none-eabi-gcc.exe" gives "arm-none-eabi-gdb.exe".
    /// Null before the project is configured, or where that GDB is missing.
    /// </summary>
    string FindGdbPath()
    {
        var compiler = CMakeCache?.GetValue("CMAKE_C_COMPILER");
        if (string.IsNullOrEmpty(compiler))
            return null;
        var name = Path.GetFileNameWithoutExtension(compiler);
        if (!name.EndsWith("gcc", StringComparison.InvariantCultureIgnoreCase))
            return null;
        // Dropping the three characters "gcc" keeps the target prefix, including its trailing
        // dash, and the compiler's extension is reused.
        var gdb = Path.Combine(Path.GetDirectoryName(compiler), name.Substring(0, name.Length - 3) + "gdb" + Path.GetExtension(compiler));
        return File.Exists(gdb) ? gdb : null;
    }

    /// <summary>
    /// The states of the code-model targets that are PIO header generators.
    /// </summary>
    public IEnumerable<PioHeaderGenerator> PioFiles => CodeModelTargets.Select(x => x.State).OfType<PioHeaderGenerator>();

    /// <summary>
    /// Adds *.pio to the file filter that the base class provides.
    /// </summary>
    public override string FileFilter => base.FileFilter + "|PIO Files|*.pio";

    /// <summary>
    /// Applies each named SDK patch in order and reports the first failure through an error dialog
    /// instead of rethrowing, so patches before the failing one stay applied on disk; false then.
    /// </summary>
    public bool ApplySdkPatches(params string[] IDs)
    {
        try
        {
            foreach (var ID in IDs)
            {
                var patch = PicoSDKRules.Instance.SDKPatches.FirstOrDefault(x => x.ID == ID);
                // An unknown ID is detected by the default entry having a null ID.
                if (patch.ID == null)
                    throw new Exception($"Could not find an SDK patch matching {ID}");
                // Patching needs SdkDirectory, so it fails until a build has recorded
                // PICO_SDK_PATH.
                var pathToPatch = Path.Combine(SdkDirectory ?? throw new Exception("Unknown SDK directory"), patch.File);
                if (!File.Exists(pathToPatch))
                    throw new Exception($"Missing {pathToPatch}");
                bool wasPatched = false;
                var lines = File.ReadAllLines(pathToPatch).ToList();
                for (int i = 0; i < lines.Count; i++)
                {
                    // Lines are compared after trimming, against either the main or the alternate
                    // anchor line. Only the first match is patched.
                    if (lines[i].Trim() == patch.Line.Trim() || lines[i].Trim() == patch.AlternateLine?.Trim())
                    {
                        string indent = KeyValueSplitter.GetLeadingWhitespace(lines[i]);
                        // A KeyLine of 0 or more indexes LinesAfter, and a negative one counts
                        // back from the end of LinesBefore. For example, -1 picks the last line of
                        // LinesBefore.
                        string keyLine = (patch.KeyLine >= 0) ? patch.LinesAfter?.TryGet(patch.KeyLine) : patch.LinesBefore?.TryGet(patch.LinesBefore.Length + patch.KeyLine);
                        if (keyLine == null)
                            throw new Exception($"Invalid key line for {ID}");

                        // If the indented key line is already in the file, the file is left
                        // unchanged but still counts as patched, so running the patch again does
                        // nothing.
                        if (!lines.Contains(indent + keyLine))
                        {
                            // LinesAfter are inserted first, so index i still points at the
                            // matched line when LinesBefore goes in.
                            if (patch.LinesAfter != null)
                                lines.InsertRange(i + 1, patch.LinesAfter.Select(x => indent + x));
                            // LinesBefore go in at i, which places them directly above the
                            // matched line.
                            if (patch.LinesBefore != null)
                                lines.InsertRange(i, patch.LinesBefore.Select(x => indent + x));
                            File.WriteAllLines(pathToPatch, lines.ToArray());
                        }
                        wasPatched = true;
                        break;
                    }
                }
                if (!wasPatched)
                    throw new Exception($"Could not apply the '{ID}' patch");
            }
        }
        catch (Exception ex)
        {
            Dialogs2.ReportException(ex);
            return false;
        }
        return true;
    }

    protected override ITopSourceBarModel CreateTopSourceBarModel(ProjectModel2 ParsedData)
    {
        // The PIO bar is shown only when no target state is a PioHeaderGenerator and at least one
        // is PicoSDKDefaults. Otherwise the base bar is used.
        int cmake = 0, pio = 0;
        foreach (var p in ParsedData.Targets)
            if (p.State is PicoSDKDefaults)
                pio++;
            else if (p.State is PioHeaderGenerator)
                ++cmake;

        if (cmake == 0 && pio > 0)
            return new PioTopBarModel(this);

        return base.CreateTopSourceBarModel(ParsedData);
    }

    /// <summary>
    /// Returns true for the two Pico commands and null rather than false for every other command.
    /// </summary>
    public bool? CanRunCommand(ProjectTreeCommand command, CMakeTargetItem item)
    {
        if (command == ProjectTreeCommand.FlashUF2 || command == ProjectTreeCommand.OpenPicotool)
            return true;

        return null;
    }

    public void ExecuteCommand(ProjectTreeCommand Command, CMakeTargetItem item)
    {
        // Any other command is ignored. OpenPicoTool is called without a command line here, so it
        // only opens the terminal.
        switch (Command)
        {
            case ProjectTreeCommand.FlashUF2:
                FlashUF2();
                break;
            case ProjectTreeCommand.OpenPicotool:
                OpenPicoTool();
                break;
        }
    }

    private void FlashUF2()
    {
        // The output of the startup target must exist, and so must a UF2 beside it with the same
        // name. For example, build/app.elf gives build/app.uf2.
        var startupTarget = GetStartupTarget(false)?.Path2.LocalPath;
        if (startupTarget == null)
            throw new Exception("No startup target defined");

        var startupTargetPath = startupTarget;
        if (!File.Exists(startupTargetPath))
            throw new Exception($"{startupTargetPath} does not exist. Please build the project first.");

        var uf2Path = Path.ChangeExtension(startupTargetPath, ".uf2");
        if (!File.Exists(uf2Path))
            throw new Exception($"{uf2Path} does not exist. Please build the project first.");

        AppHost.GUIService.ShowModelBasedWindow<bool>(new FLASHProgrammingDialog.ModelImpl(uf2Path));
    }

    /// <summary>
    /// Both the Pico SDK and environment subsystems must be present. Picotool is started in the
    /// project directory only when CommandLine is given and the build supplies a named environment
    /// artifact.
    /// </summary>
    private SmartTerminalToolWindow.ModelImpl OpenPicoTool(string CommandLine = null)
    {
        if (Context?.GetSubsystem<PicoSDKSubsystem>(false) == null)
            throw new Exception("Failed to locate PicoSDK project subsystem");

        var build = Context?.GetSubsystem<EnvironmentService>(false);
        if (build == null)
            throw new Exception("Failed to locate CMake build subsystem");

        var im = AppHost.ActionRunner.ActiveSession.OpenToolWindow(ToolWindowKind.SmartTerminal) as SmartTerminalToolWindow.ModelImpl
            ?? throw new Exception("Failed to open smart terminal");
        if (CommandLine != null)
        {
            var artifacts = new List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact>();
            build.AddProjectArtifacts(Context, artifacts);
            var env = Enumerable.OfType<ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon>(artifacts).FirstOrDefault();
            if (env != null)
                im.StartCommand(new TerminalProcessRequest("picotool", new DocumentPath(Context.ProjectDirectory, null, null), env));
        }
        return im;
    }

    public override string[] GetToolchainDirectories(ProjectConfiguration configuration)
    {
        // The toolchain root is taken to be two levels above the compiler, so
        // tc/bin/arm-none-eabi-gcc.exe gives tc. A missing cache value or any path exception falls
        // back to the base directories.
        var cmakePath = CMakeCache?.GetValue("CMAKE_C_COMPILER");
        try
        {
            if (!string.IsNullOrEmpty(cmakePath))
                return new[] { Path.GetFullPath(Path.GetDirectoryName(Path.GetDirectoryName(cmakePath))) };
        }
        catch { }
        return base.GetToolchainDirectories(configuration);
    }

    /// <summary>
    /// Top bar shown for projects with PIO files, with buttons to patch the SDK or open the
    /// matching help topic.
    /// </summary>
    class PioTopBarModel : IAdvancedTopBarFixModel, ITopSourceBarModel, IDisposable
    {
        public PioTopBarModel(PicoSDKProjectSubsystem subsystem)
        {
            project = subsystem;
            buttons = new ITopBarControl[]
            {
                new GalleRio.CppEngine.SimpleTopBarButton("Patch SDK",PatchSDK),
                new GalleRio.CppEngine.SimpleTopBarButton("Read More",()=>HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.PicoSdkPatching)),
            };
        }

        public string Text => "This project contains PIO files. VisualGDB can show them in Solution Explorer if you patch the Pico SDK to report them.";

        public ITopBarControl[] Controls => buttons;

        void PatchSDK()
        {
            // Resetting the project state afterwards forces a reload, so the patched SDK reports
            // its PIO files. A failed patch has already been reported by ApplySdkPatches.
            if (!project.ApplySdkPatches("pio.cmake"))
                return;
            // Applies the pio.cmake patch and then calls CompleteLoad, which reloads the project
            // so that the patched SDK reports its PIO files.
            project.CompleteLoad(false);
            Dialogs2.ShowMessage("The SDK has been patched successfully.");
        }

        public event EventHandler StateChanged;
        public void Dispose()
        {
        }

        public void DoPeriodicUpdates()
        {
        }
        /// <summary>
        /// The two buttons made in the constructor and returned by Controls.
        /// </summary>
        ITopBarControl[] buttons;
        /// <summary>
        /// Subsystem whose SDK the Patch SDK button patches.
        /// </summary>
        PicoSDKProjectSubsystem project;
    }
}
