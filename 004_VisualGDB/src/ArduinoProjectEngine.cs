/*
 * Connects an Arduino sketch project to the IDE's build and project model. It keeps two
 * configurations (Debug and Release) for each board. It gets the code model by running an external
 * tool that writes CodeModel.json and turns that JSON into sketch, core and library targets. It
 * uploads the built sketch, or a SPIFFS image, with an uploader made from the parsed build
 * properties. Uploading, debug and terminal setup, header suggestions and the notices above the
 * source view all read the first ProjectNodeContext in AnalysisResults, so they depend on a
 * finished code-model query. A checklist of file timestamps in the build directory lets IsUpToDate
 * answer without a full build.
 */
using CppProjectEngine.Interfaces;
using DiscoveredHeaderDirectoryAddContext = GalleRio.CppEngine.DiscoveredHeaderDirectoryAddContext;
using AutoDiscoveredDirectory = GalleRio.CppEngine.AutoDiscoveredDirectory;
using SuggestedHeaderFile = GalleRio.CppEngine.SuggestedHeaderFile;
using ConfigurationInvalidatedProjectArgs = GalleRio.CppEngine.ConfigurationInvalidatedProjectArgs;
using DomainSpecificLanguageExtension = GalleRio.CppEngine.DomainSpecificLanguageExtension;
using AddNewProjectItemWindow = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow;
using Dravidor.GUI.Portable.Dialogs;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.BaseTypes;
using FenteRel;
using GardaTec.Dialogs;
using ZalmeZa.Building;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BSPEngine;
using Microsoft.Win32;
using ZalmeZa.Commands;
using ZalmeZa.Terminal.LowLevel;
using VisualTTY.DeviceTerminal;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Arduino;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF.Embedded;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.Wizard.Toolchains;

internal partial class ArduinoProject : BuildSystemBase, IHighLevelHeaderDiscoveryTipProvider, IBuildSettingsAccesor, ICustomProgrammingProject, IProjectWithNoHeaderDiscovery
{
    /// <summary>
    /// Keyed by library source directory and filled by ArduinoCodeModelBuilder through GetOrInsert,
    /// so each library's properties file is parsed at most once per project instance. A failed
    /// lookup is cached too, as a default dependency whose Key.Name is null.
    /// </summary>
    readonly Dictionary<string, ArduinoDependencyCollection.Dependency> dependencyCache;
    readonly ArduinoProjectSubsystemSettings arduinoSettings;
    readonly ArduinoHeaderDiscovery headerDiscovery;
    readonly BoardConfigurationList boardConfigurations;

    public const string SketchExtension = ".ino";

    /// <summary>
    /// The macro that GeneratedPrototypes.h defines to the sketch's prototypes; the code model
    /// finds where prototypes go in a sketch by it.
    /// </summary>
    const string GeneratedPrototypesMacro = "DRAVIDOR_ARDUINO_EXPAND_GENERATED_PROTOTYPES";

    /// <summary>
    /// The packages and libraries that the sketch was last built with are listed beside the
    /// project file under this extension (read by the Arduino package repair check).
    /// </summary>
    const string DependenciesFileExtension = ".adeps";

    /// <summary>
    /// The build property that names the directory of the SPIFFS image tool (mkspiffs) of the
    /// board's platform.
    /// </summary>
    const string SpiffsDirectoryVariable = "runtime.tools.mkspiffs.path";

    protected override string QueryingStatusText
    {
        get { return "Querying Arduino code model..."; }
    }

    public ArduinoProject(ExternalProjectImages images, VisualGDBProjectSettings2 settings)
        : base(images, settings)
    {
        dependencyCache = new Dictionary<string, ArduinoDependencyCollection.Dependency>();
        // The project settings must carry the Arduino subsystem settings; any other project type
        // makes the constructor throw before anything is saved.
        arduinoSettings = ProjectSettings.Project as ArduinoProjectSubsystemSettings;
        if (arduinoSettings == null)
            throw new Exception(ProjectSettings.SavedFileName + " is not an Arduino-based project");

        headerDiscovery = new ArduinoHeaderDiscovery(this);

        // One branch handles both a missing ProjectModeSettings object and an empty GUID: it
        // creates the object if needed, gives it a fresh GUID and saves at once.
        if ((arduinoSettings.ProjectModeSettings?.ProjectGUID ?? Guid.Empty) == Guid.Empty)
        {
            if (arduinoSettings.ProjectModeSettings == null)
                arduinoSettings.ProjectModeSettings = new ArduinoProjectModeSettings();
            arduinoSettings.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
            ProjectSettings.SaveOrThrow();
        }

        // BoardConfigurationList below walks ProjectSettings.Configurations, so a null or empty
        // list is replaced with the default single-board list and saved before that object is
        // built.
        if ((settings.Configurations?.Count ?? 0) == 0)
        {
            settings.Configurations = BoardConfigurationList.CreateDefaultConfigurations();
            ProjectSettings.SaveOrThrow();
        }

        // configurationSource and codeModel are set after the configuration list exists, because
        // both hand this project to objects that read its settings.
        boardConfigurations = new BoardConfigurationList(this);
        configurationSource = boardConfigurations;
        codeModel = new ArduinoProjectHandler(this);

        try
        {
            // The registry value is written only when absent, so a value set earlier is kept; any
            // registry failure is ignored and does not stop the project from loading.
            using (RegistryKey key = AppHost.OpenRegistryKey(true))
            {
                if (key.GetValue("LoadArduinoPackageLists") == null)
                    key.SetValue("LoadArduinoPackageLists", 1);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Open files are re-parsed after a configuration change, so sketches pick up the board's new
    /// defines and include paths.
    /// </summary>
    public override void OnConfigurationInvalidated(ConfigurationInvalidatedProjectArgs args)
    {
        base.OnConfigurationInvalidated(args);
        args.ReparseOpenFiles = true;
    }

    /// <summary>
    /// A filter counts as a sketch entry when its extension list holds ".ino"; a null filter gives
    /// false.
    /// </summary>
    public static bool IsSketchImageEntry(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition filter)
    {
        return filter != null && filter.Extensions.Contains(SketchExtension);
    }

    public override void OpenDeviceTerminal()
    {
        try
        {
            // The saved terminal settings are used when present, otherwise a fresh
            // DeviceTerminalSettingsEx with default values.
            DeviceTerminalSettings terminalSettings = ProjectSettings.DeviceTerminalSettings ?? new DeviceTerminalSettingsEx();
            // detectPort is true, so an empty COM port is filled by auto-detection and stored into
            // the build extension instead of raising the "please specify" error.
            ApplySerialPort(ref terminalSettings, ProjectSettings, true);
            var info = new IDELevelProjectInfoForBuilding();
            // Passing null as the configuration lets ApplyBuildInfo fill the Arduino-specific data
            // from the current code model only.
            ApplyBuildInfo(null, info);
            AppHost.ActionRunner.ActiveSession.OpenDeviceTerminal(terminalSettings, ProjectSettings, info.RawTerminalResetSequence, null);
        }
        catch (Exception ex)
        {
            Dialogs2.ReportException(ex, true);
        }
    }

    /// <summary>
    /// Sanitizes the name and then turns every dot into a space. For example, if sanitizing leaves
    /// it unchanged, "ESP32 Dev.Module" becomes "ESP32 Dev Module".
    /// </summary>
    public static string ToPlatformName(string name)
    {
        return NativePath.SanitizeName(name, NativePath.SanitizeOptions.Default).Replace(".", " ");
    }

    /// <summary>
    /// buildFirst forces the answer: true builds first and false uploads the stale binary; null
    /// asks the user. The prompt appears only when IsUpToDate reports changes.
    /// </summary>
    public void ProgramWithPrompt(bool? buildFirst = null)
    {
        if (!IsUpToDate(false, null))
        {
            CommonDialogResult result;
            // Only the Yes, No and Cancel results are used; any other result falls through to
            // uploading.
            if (buildFirst.HasValue)
                result = buildFirst.Value ? CommonDialogResult.Yes : CommonDialogResult.No;
            else
                result = ErrorReporter.AskYesNoCancel(Path.GetFileNameWithoutExtension(ProjectFilePath) + " has changed since last build. Do you want to build it before programming?");

            switch (result)
            {
                case CommonDialogResult.No:
                    break;
                case CommonDialogResult.Yes:
                    // On Yes, the upload runs as the BuildSolution completion callback and the
                    // method returns at once, so UploadSketch is not called a second time at the
                    // end.
                    AppHost.ActionRunner.ActiveSession.BuildSolution(UploadSketch);
                    return;
                case CommonDialogResult.Cancel:
                    return;
            }
        }

        UploadSketch();
    }

    private void UploadSketch()
    {
        try
        {
            // The uploader needs the parsed Arduino build properties, which exist only after a
            // successful code-model query.
            var properties = (AnalysisResults?.FirstOrDefault() as ProjectNodeContext)?.BuildProperties;
            if (properties == null)
                throw new Exception("Failed to obtain Arduino build property dictionary for this project");

            var uploader = ArduinoUploader.Create(ProjectContext, properties);
            uploader.Prepare();
            // The terminal session on the upload COM port is paused for the whole upload so the
            // uploader can open the port. With no active session the using statement receives null
            // and nothing is paused.
            using (AppHost.ActionRunner.ActiveSession?.PauseTerminalSession(uploader.ComPort))
            {
                // Runs the upload command and captures its output; a failing upload throws and is
                // reported by the catch below, so the success dialog is skipped.
                ProgramRunner.ExecuteAndCaptureOutput(uploader.BuildCommand(true), "Uploading sketch file...", "Failed to upload the compiled sketch", null);
            }

            Dialogs2.ShowInfo("Arduino sketch has been successfully uploaded.", ref AppHost.ActionRunner.Settings.Embedded.Other.ConfirmMemoryProgramming);
            // The device terminal is reopened after a successful upload only when the terminal
            // settings ask for it.
            if (ProjectSettings.DeviceTerminalSettings?.ShowAfterProgramming ?? false)
                OpenDeviceTerminal();
        }
        catch (Exception ex)
        {
            Dialogs2.ReportException(ex, true);
        }
    }

    /// <summary>
    /// Removes every double quote anywhere in the text, not just the outer pair.
    /// </summary>
    private static string StripQuotes(string text)
    {
        return text.Replace("\"", "");
    }

    public void AddLibraryDirectory(string directory)
    {
        // The directory is stored relative to the folder of the project file, so the setting still
        // works when the project tree is moved.
        string relativePath = NativePath.GetRelativePath2(NativePath.GetDirectoryPart(ProjectFilePath), directory, false);
        var buildSettings = (ArduinoBuildSubsystemSettings)ProjectSettings.Build;
        buildSettings.AdditionalLibraryDirectories = buildSettings.AdditionalLibraryDirectories.EnsureNotNull().AppendSlow(relativePath).ToArray();
        SaveSettings();
    }

    public string MainSketchFilePath
    {
        get
        {
            // The configured main sketch is used if set, otherwise the first sketch file; with no
            // sketch files at all this property throws.
            return Path.Combine(ProjectLocation.Path, ProjectModeSettings.MainSketchFile ?? ProjectModeSettings.GetAllSketchFiles().FirstOrDefault() ?? throw new Exception("The Arduino project contains no sketch files"));
        }
    }

    public ArduinoCodeModel CodeModel
    {
        get
        {
            // Throws instead of returning null, so callers need a completed code-model query.
            var model = AnalysisResults?.OfType<ProjectNodeContext>()?.FirstOrDefault()?.ArduinoModel;
            if (model == null)
                throw new Exception("Arduino code model not defined");
            return model;
        }
    }

    public BoardConfigurationList Boards
    {
        get { return boardConfigurations; }
    }

    public ArduinoProjectHandler CodeModelSource
    {
        get { return (ArduinoProjectHandler)codeModel; }
    }

    /// <summary>
    /// Scans the compiler invocations of the sketch, the core and every library for gcc and g++
    /// front ends. Returns null when none is found.
    /// </summary>
    public static ToolchainInfo DetectToolchain(ArduinoCodeModel model, string projectDirectory)
    {
        var toolchain = new ToolchainDefinition(false);
        foreach (var library in new[] { model.Sketch, model.Core }.Concat(model.Libraries.EnsureNotNull()).WhereNotNull())
        {
            foreach (var invocation in library.Invocations.EnsureNotNull())
            {
                try
                {
                    // ChangeExtension with an empty extension leaves a trailing dot, which TrimEnd
                    // then removes: "C:\t\bin\avr-gcc.exe" becomes "C:\t\bin\avr-gcc".
                    string tool = Path.ChangeExtension(invocation.GCC, "").TrimEnd('.');
                    if (tool.EndsWith("-gcc"))
                        toolchain.GCC = tool;
                    else if (tool.EndsWith("-g++") || tool.EndsWith("-gxx"))
                        toolchain.GXX = tool;

                    // This break leaves only the current library's loop; later libraries can still
                    // replace the paths found so far.
                    if (toolchain.GCC != null && toolchain.GXX != null)
                        break;
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to detect GCC");
                }
            }
        }

        if (toolchain.GCC != null || toolchain.GXX != null)
        {
            // A toolchain with only one of the two front ends uses that one for both C and C++.
            if (toolchain.GCC == null)
                toolchain.GCC = toolchain.GXX;
            if (toolchain.GXX == null)
                toolchain.GXX = toolchain.GCC;

            toolchain.GCC = AddExeSuffixIfNeeded(toolchain.GCC);
            toolchain.GXX = AddExeSuffixIfNeeded(toolchain.GXX);
            // Location is two levels above the compiler: "C:\t\bin\avr-gcc.exe" gives "C:\t".
            toolchain.Location = Path.GetDirectoryName(Path.GetDirectoryName(toolchain.GCC));
            return new ToolchainInfo(toolchain, projectDirectory, null, null, null, default(EvaluationContext2), false);
        }

        return null;
    }

    /// <summary>
    /// Adds ".exe" only when the bare path does not exist and the suffixed one does; file system
    /// errors leave the path unchanged.
    /// </summary>
    private static string AddExeSuffixIfNeeded(string path)
    {
        try
        {
            if (!File.Exists(path) && File.Exists(path + ".exe"))
                return path + ".exe";
        }
        catch
        {
        }
        return path;
    }

    public void SetMainSketch(string sketchPath)
    {
        SettingsChangePending = true;
        // SettingsChangePending is set even when the path is not a sketch of this project, in which
        // case nothing else changes.
        string sketch = ProjectModeSettings.GetAllSketchFiles().FirstOrDefault(f => IsSameFile(f, sketchPath));
        if (sketch == null)
            return;

        // The stored value is the entry as listed by GetAllSketchFiles, not the path the caller
        // passed in, so settings keep the project's own form of the name.
        ProjectModeSettings.MainSketchFile = sketch;
        UpdateProjectSettings(false);
    }

    public override DomainSpecificLanguageExtension LanguageExtension
    {
        get
        {
            try
            {
                // MainSketchPath is null when no main sketch is chosen; otherwise it is the
                // project file's folder, then the sketch subdirectory, then the file. Any
                // exception makes the whole property null.
                return new DomainSpecificLanguageExtension.Arduino
                {
                    MainSketchPath = ProjectModeSettings.MainSketchFile == null ? null : Path.Combine(Path.Combine(Path.GetDirectoryName(ProjectFilePath), ProjectModeSettings.SketchSubdirectory), ProjectModeSettings.MainSketchFile),
                    PrototypeMacroName = GeneratedPrototypesMacro,
                    HeaderProvider = new KnownHeaderProvider(this)
                };
            }
            catch
            {
                return null;
            }
        }
    }

    public override BrowseSettings ProjectLocation
    {
        get
        {
            // Both path arguments are the same folder: the project file's directory joined with
            // the sketch subdirectory.
            return new BrowseSettings(Path.Combine(Path.GetDirectoryName(ProjectFilePath), ProjectModeSettings.SketchSubdirectory),
                Path.Combine(Path.GetDirectoryName(ProjectFilePath), ProjectModeSettings.SketchSubdirectory),
                false);
        }
    }

    public override AdvancedProjectModeSettingsBase AdvancedModeSettings
    {
        get { return arduinoSettings.ProjectModeSettings; }
    }

    public ArduinoProjectModeSettings ProjectModeSettings
    {
        get { return arduinoSettings.ProjectModeSettings; }
    }

    public override string MatchesTarget(BuildTarget2 target, string subdirectory, bool flag)
    {
        string directory;
        // Sketch targets map to the sketch folder. Libraries map to their source directory, or to
        // the sketch folder if that is unknown. Any other target type throws.
        if (target is SketchTarget)
            directory = ProjectLocation.LocalPath;
        else if (target is LibraryNode library)
            directory = library.Extension?.Library?.SourceDirectory ?? ProjectLocation.LocalPath;
        else
            throw new NotSupportedException("Unexpected Arduino target type: " + target?.GetType()?.FullName);

        if (string.IsNullOrEmpty(subdirectory))
            return directory;
        return Path.Combine(directory, subdirectory);
    }

    /// <summary>
    /// The sketch template is inserted at index 0 so it comes first for the sketch target; the
    /// generic templates are then added for any BuildTarget.
    /// </summary>
    public void AddNewItems(object context, List<AddNewProjectItemWindow.Item> items)
    {
        if (context is SketchTarget)
            items.Insert(0, new AddNewProjectItemWindow.Item { Name = "Arduino Sketch File", FileNameBase = "Sketch.ino", Type = AddNewProjectItemWindow.ItemType.ArduinoFile });
        if (context is BuildTarget target)
            CollectNewItemTemplates(target, items);
    }

    public override bool IsUpToDate(bool flag, DeviceInfo configuration)
    {
        try
        {
            // When a project context exists, the timestamp checklist decides the answer. With no
            // context, or if the check throws, the base implementation decides.
            if (ProjectContext != null)
                return UpToDateChecker.IsChecklistUpToDate(ProjectContext.BuildDirectory);
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to perform a quick up-to-date check");
        }
        return base.IsUpToDate(flag, configuration);
    }

    protected override ProjectBuildBase CreateCodeModelBuilder(DeviceInfo configuration, BuildEnvironment2 environment, BuildSystemBase.BuildRequest request)
    {
        return new ArduinoCodeModelBuilder(this, environment);
    }

    protected override BuildTarget2 CreateCodeModelTarget(ProjectAnalysisResult[] results)
    {
        var context = results?.FirstOrDefault() as ProjectNodeContext;
        if (context == null)
            throw new Exception("Invalid or missing Arduino target group");

        // The sketch target needs both a ProjectNodeContext as the first result and a primary
        // target; either one missing throws.
        return new SketchTarget(context, context.PrimaryTarget ?? throw new Exception("Arduino code model is missing the primary target"), ProjectSettings.SavedFileName);
    }

    protected override bool IsComponentFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode node)
    {
        if (node == null)
            return false;
        // Matches ".ino" in any letter case; a node without a display name is not a component
        // file.
        return node.DisplayName?.EndsWith(SketchExtension, StringComparison.InvariantCultureIgnoreCase) ?? false;
    }

    /// <summary>
    /// Writes the dependency file as a side effect and then picks at most one notice. Outdated
    /// packages take priority over missing debug info.
    /// </summary>
    protected override ITopSourceBarModel GetTopBarModel(ProjectAnalysisResult[] results)
    {
        var context = results?.FirstOrDefault() as ProjectNodeContext;
        if (context != null)
        {
            if (context.Dependencies != null)
            {
                try
                {
                    string dependencyFile = Path.ChangeExtension(ProjectFilePath, DependenciesFileExtension);
                    // The serialized dependencies are split into lines so the XML declaration can
                    // be dropped and a source-control hint put first.
                    var lines = XmlTools.SaveObjectToString(context.Dependencies, new Type[0]).Split('\n').ToList();
                    if (lines[0].StartsWith("<?"))
                        lines.RemoveAt(0);
                    // Cleaner.WriteTextIfChanged is given the joined text; any failure in this
                    // block is ignored so the notice bar is still chosen.
                    lines.Insert(0, "<!-- Add this file to source control in order to automatically restore library dependencies when opening the project on another machine -->");
                    Cleaner.WriteTextIfChanged(dependencyFile, string.Join("\n", lines.ToArray()));
                }
                catch
                {
                }
            }

            if (!context.OutdatedPackages.IsNullOrEmpty())
                return new OutdatedPackagesBar(this, context.OutdatedPackages);
            if (context.LacksDebugInfo)
                return new BuildSettingsFixBar(this);
        }

        return base.GetTopBarModel(results);
    }

    protected override SourceItemNode CreateTargetNode(BuildTarget2 target)
    {
        if (target is SketchTarget context)
            return new ArduinoSketchNode(this, context);
        return base.CreateTargetNode(target);
    }

    public override string FileFilter
    {
        get { return "Source/Sketch Files|*.c;*.cpp;*.cc;*.cxx;*.ino|Header Files|*.h;*.hpp"; }
    }

    public bool IsSameFile(string sketchFile, string path)
    {
        try
        {
            string sketchPath = Path.Combine(ProjectLocation.Path, sketchFile);
            // Full paths are compared case-insensitively, so paths differing only in letter case
            // count as the same file. Invalid paths give false.
            return StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFullPath(path), Path.GetFullPath(sketchPath)) == 0;
        }
        catch
        {
            return false;
        }
    }

    public override AnalysisResult CreateNodeFor(IIdentifiable item, NullSettingsSerializer serializer)
    {
        // Dispatch by item type, checked in this order. The ImageFileNode check is reached only
        // when the item is not a FileNode, and a FileNode that is not a sketch goes to the base
        // implementation.
        if (item is SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition filter)
            return new ReferenceCleanupNode(this, filter, serializer);
        if (item is LibraryNode library)
            return new RemoveIncludesCommand(this, library);
        if (item is FileGroupNode group)
            return new FileGroupHandler(this, group);
        if (item is FolderNode3 folder)
            return new ErrorProjectNode(this, folder);

        if (item is SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file)
        {
            if (file.DisplayName.EndsWith(SketchExtension, StringComparison.InvariantCultureIgnoreCase))
                return new MainSketchNode(this, file, serializer);
        }
        else if (item is ImageFileNode image)
            return new FolderNode2(this, serializer, image);

        return base.CreateNodeFor(item, serializer);
    }

    public override string GetItemDisplayName(object item)
    {
        var file = item as SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode;
        // Files owned by the sketch target take their display path from the sketch folder, not
        // from the base naming.
        if (file != null && file.Owner is SketchTarget)
            return new FolderInfo(ProjectLocation.Path, PathKind.Default).GetItem(file.DisplayName).DisplayPath;
        return base.GetItemDisplayName(item);
    }

    /// <summary>
    /// Turns "%XX" escapes (two uppercase hex digits) into characters and "%%" into "%". Lowercase
    /// hex such as "%2f" is left as is.
    /// </summary>
    private static string DecodePercentEscapes(string text)
    {
        var regex = new Regex("%([0-9A-F]{2}|%)");
        // Matches are replaced from the last to the first, so each replacement leaves the indexes
        // of earlier matches valid. Example: "a%20b%%" first becomes "a%20b%" and then "a b%".
        foreach (Match match in regex.Matches(text).OfType<Match>().OrderBy(m => -m.Index))
        {
            string replacement;
            if (match.Groups[1].Value == "%")
                replacement = "%";
            else
            {
                try
                {
                    replacement = new string((char)int.Parse(match.Groups[1].Value, NumberStyles.HexNumber), 1);
                }
                catch
                {
                    continue;
                }
            }

            text = text.Substring(0, match.Index) + replacement + text.Substring(match.Index + match.Length);
        }
        return text;
    }

    /// <summary>
    /// Adds a reader for the tool's "===" status lines after the base filters.
    /// </summary>
    protected override void RegisterOutputFilters(BuildLogParser parser)
    {
        base.RegisterOutputFilters(parser);
        parser.AddRecordReader(new ProgressLineParser());
    }

    /// <summary>
    /// Include directories cannot be added here: both methods always throw NotSupportedException.
    /// </summary>
    public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string sourceFile)
    {
        throw new NotSupportedException("Cannot add include directories to Arduino projects");
    }

    public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, DiscoveredHeaderDirectoryAddContext context)
    {
        throw new NotSupportedException("Cannot add include directories to Arduino projects");
    }

    /// <summary>
    /// Only the virtual folders of the sketch target (its root sketch folder) are provided; source groups or another target
    /// reports none.
    /// </summary>
    public override bool TryGetVirtualFolder(BuildTarget target, CMakeProjectModel.FolderMode kind, out VirtualSourceFolder folder, bool flag = false)
    {
        if (kind != CMakeProjectModel.FolderMode.VirtualFolders)
        {
            folder = null;
            return false;
        }

        if (target is SketchTarget)
        {
            folder = ProjectModeSettings.RootSketchFolder;
            return true;
        }

        folder = null;
        return false;
    }

    /// <summary>
    /// The first name in the list that exists in the dictionary wins, even if a later name also
    /// exists.
    /// </summary>
    private static bool TryGetExpandedVariable(Dictionary<string, string> variables, string[] names, out string value)
    {
        foreach (string name in names.EnsureNotNull())
        {
            if (variables.TryGetValue(name, out value))
            {
                // Expansion repeats while a '{' remains, so a value that refers to other variables
                // with their own references resolves fully. The count stops it after 100 passes,
                // and the method still returns true with any braces that are left.
                for (int i = 0; value.Contains("{") && i < 100; i++)
                    value = VariableExpander.Expand(value, VariableExpander.BraceSyntax, variables, null, null);
                return true;
            }
        }

        value = null;
        return false;
    }

    public static ArduinoProjectIDEInfo CreateProjectIdeInfo(Dictionary<string, string> properties, ToolchainInfo toolchain)
    {
        var info = new ArduinoProjectIDEInfo { ArduinoVariables = PropertyDictionary.MakePropertyDictionary(properties) };
        ArduinoVariableNames names = KnownDataFiles.ArduinoDeviceIdRules.Value.VariableNames;
        // TryParse leaves the size at 0 when the property is missing or not an integer.
        int.TryParse(properties.GetOrDefault(names.MaximumUploadSize), out info.FLASHSize);
        int.TryParse(properties.GetOrDefault(names.MaximumUploadDataSize), out info.RAMSize);

        string compiler, compilerDirectory, gdbDirectory;
        // The compiler name and directory from the build properties are preferred; the detected
        // toolchain is used only when either one is missing.
        if (TryGetExpandedVariable(properties, names.CompilerCommand, out compiler) && TryGetExpandedVariable(properties, names.CompilerPath, out compilerDirectory))
        {
            info.ToolchainBinaryDir = compilerDirectory;
            compiler = PathUtil2.ChangeExtension(compiler, "");
            // Removing the last three characters keeps the prefix with its dash:
            // "arm-none-eabi-gcc" gives "arm-none-eabi-". This assumes ChangeExtension has already
            // removed ".exe".
            if (compiler.EndsWith("-gcc") || compiler.EndsWith("-g++"))
                info.ToolchainPrefix = compiler.Substring(0, compiler.Length - 3);
            else if (NativePath.GetFileName(compiler)?.EndsWith("ixviro8", StringComparison.InvariantCultureIgnoreCase) ?? false)
                info.ToolchainSubtype = ToolchainSubtype.CXSTM8;

            // An explicit GDB directory is read only in this branch, that is, when the compiler
            // came from the build properties.
            if (TryGetExpandedVariable(properties, new[] { "debug.toolchain.path" }, out gdbDirectory))
                info.ExplicitGDBDirectory = gdbDirectory;
        }
        else
        {
            // The fallback uses the full path of the detected gcc. A path that cannot be resolved
            // is logged, and the prefix and binary directory stay unset.
            string gcc = toolchain?.GetToolPath(KnownToolchainTool.GCC, true);
            if (gcc != null)
            {
                try
                {
                    string fullPath = Path.GetFullPath(gcc);
                    compilerDirectory = Path.GetDirectoryName(fullPath);
                    compiler = PathUtil2.ChangeExtension(Path.GetFileName(fullPath), "");
                    info.ToolchainBinaryDir = compilerDirectory;
                    if (compiler.EndsWith("-gcc") || compiler.EndsWith("-g++"))
                        info.ToolchainPrefix = compiler.Substring(0, compiler.Length - 3);
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to analyze gcc path");
                }
            }
        }

        string spiffsDirectory;
        // The SPIFFS tool directory is recorded only for boards where ImageBuilder reports SPIFFS
        // support and the tool path property exists.
        if (ImageBuilder.IsSpiffsSupported(properties) && properties.TryGetValue(SpiffsDirectoryVariable, out spiffsDirectory))
            info.MKSPIFFSDirectory = spiffsDirectory;

        return info;
    }

    protected override void ApplyBuildInfo(DeviceInfo configuration, IDELevelProjectInfoForBuilding info)
    {
        base.ApplyBuildInfo(configuration, info);
        var context = AnalysisResults?.FirstOrDefault() as ProjectNodeContext;
        if (context != null && context.BuildProperties != null)
        {
            // Arduino data is added only when the code model supplied build properties; otherwise
            // the base information is left alone.
            var ideInfo = CreateProjectIdeInfo(context.BuildProperties, context.Toolchain);
            info.ProjectSpecificInfo = ideInfo;
            if (info is IDELevelProjectInfoForDebugging debugInfo)
                debugInfo.RawTerminalResetSequence = ResetSequenceBuilder.Create(ideInfo);
            // The linker script is the one ParseCodeModel took from the linker command line, which
            // may be null.
            info.KnownLinkerScript = new LinkerScriptInfo(context.LinkerScript, null);
        }
    }

    /// <summary>
    /// Always returns true; whether the upload worked is reported to the user by ProgramWithPrompt
    /// and UploadSketch.
    /// </summary>
    public bool ProgramDevice()
    {
        ProgramWithPrompt();
        return true;
    }

    public override void WaitForCodeModelThenBuild(VirtualProjectBuildType buildType, DeviceInfo configuration, ActionRunnerBase output, WaitHandle cancelEvent, EntryBase entry)
    {
        if (IsCodeModelUpdateInProgress)
        {
            output.LogMessage("Waiting for code model update to complete...", OutputLineType.Raw, null);
            while (IsCodeModelUpdateInProgress)
            {
                // Polls every 100 ms; a signalled cancel event ends the wait with
                // OperationCanceledException before the build starts.
                if (cancelEvent.WaitOne(100))
                    throw new OperationCanceledException();
            }
        }

        base.WaitForCodeModelThenBuild(buildType, configuration, output, cancelEvent, entry);
    }

    /// <summary>
    /// Works only when the build settings and their extension are the Arduino types; in any other
    /// case the terminal settings are left untouched.
    /// </summary>
    public static void ApplySerialPort(ref DeviceTerminalSettings terminalSettings, VisualGDBProjectSettings2 projectSettings, bool detectPort = false)
    {
        var buildSettings = projectSettings.Build as ArduinoBuildSubsystemSettings;
        if (buildSettings != null)
        {
            var extension = buildSettings.Extension as ArduinoBuildSubsystemSettingsExtension;
            if (extension != null)
            {
                // A missing connection becomes a serial one, but an existing non-serial connection
                // is kept and gets no port.
                if (terminalSettings.Connection == null)
                    terminalSettings.Connection = new DeviceTerminalSettings.ConnectionSettings.Serial();

                var serial = terminalSettings.Connection as DeviceTerminalSettings.ConnectionSettings.Serial;
                if (serial != null)
                {
                    // An empty COM port is detected and written back into the build extension when
                    // detectPort is set; otherwise this throws with guidance for the user. The
                    // detected port is not saved here.
                    if (string.IsNullOrEmpty(extension.COMPort))
                    {
                        if (detectPort)
                            extension.COMPort = ArduinoUploader.DetectComPort();
                        else
                            throw new Exception("Please specify the Arduino COM port on the Arduino Project settings page of VisualGDB Project Properties.");
                    }

                    serial.ComPortName = extension.COMPort;
                }
            }
        }
    }

    public string[] GetLibraryDirectories()
    {
        ArduinoSettings settings = ArduinoEnvironment.LoadSettings();
        using (var context = CreateBuildContext())
        {
            // Global library folders are expanded with the build environment, and project-specific
            // ones are translated by ImageBuilder. Each then becomes a full path, or null when it
            // cannot be resolved.
            return settings.LibraryDirectories.Select(d => context.BuildEnv.ExpandVariables(d))
                .Concat(((ArduinoBuildSubsystemSettings)ProjectSettings.Build).AdditionalLibraryDirectories.EnsureNotNull().Select(d => ImageBuilder.TranslateLibraryPath(context, d)))
                .Select(d => NativePath.GetFullPathOrNull(d))
                .ToArray();
        }
    }

    public ImageBuilder.ImageDescriptor CreateSpiffsBuildInfo()
    {
        // The ImageBuilder subsystem is required here (the true argument), unlike the optional
        // lookup in ArduinoCodeModelBuilder.
        var builder = ProjectContext.GetSubsystem<ImageBuilder>(true);
        var properties = (AnalysisResults?.FirstOrDefault() as ProjectNodeContext)?.BuildProperties;
        if (properties == null)
            throw new Exception("Failed to obtain Arduino build property dictionary for this project");

        return builder.CreateImageDescriptor(ProjectContext, properties);
    }

    public void UpdateSpiffsImage(ImageBuilder.ImageDescriptor image)
    {
        var steps = new List<ActionStep>();
        // Two steps run in one batch: building the image, then writing it to the board.
        steps.Add(new ActionStep("Updating SPIFFS image...", image.CreateBuildCommand()));

        var properties = (AnalysisResults?.FirstOrDefault() as ProjectNodeContext)?.BuildProperties;
        if (properties == null)
            throw new Exception("Failed to obtain Arduino build property dictionary for this project");

        var uploader = ArduinoUploader.Create(ProjectContext, properties);
        uploader.Prepare();
        // Unlike UploadSketch, failures here are not caught and reach the caller, and the success
        // dialog is skipped.
        using (AppHost.ActionRunner.ActiveSession?.PauseTerminalSession(uploader.ComPort))
        {
            CommandLineAction command = uploader.BuildCommand(true);
            // The upload command gets the flash offset in hex and the quoted image path; an offset
            // of 2686976 is written as "0x290000".
            command.AppendArguments(string.Format("0x{0:x} \"{1}\"", image.Offset, image.ImagePath));
            steps.Add(new ActionStep("Programming SPIFFS image...", command));
            ProgramRunner.InstallPackages(steps, "Updating SPIFFS partition", "Failed to build/program SPIFFS image", true, null, null);
        }

        Dialogs2.ShowInfo("SPIFFS image has been successfully uploaded.", ref AppHost.ActionRunner.Settings.Embedded.Other.ConfirmMemoryProgramming);
    }

    /// <summary>
    /// Presents each stored board configuration as two entries, Debug and Release, that share the
    /// same underlying VisualGDBConfiguration.
    /// </summary>
    public class BoardConfigurationList : IStatusNotifier, ConfigurationSet
    {
        readonly ArduinoProject project;
        readonly List<ArduinoConfiguration> configurations = new List<ArduinoConfiguration>();

        public BoardConfigurationList(ArduinoProject project)
        {
            this.project = project;
            // Configurations with a null platform name are skipped, and for repeated platform
            // names only the first is used, so no two entries share a mode and platform key.
            var platforms = new HashSet<string>();
            foreach (var cfg in this.project.ProjectSettings.Configurations)
            {
                if (cfg.PlatformName != null && !platforms.Contains(cfg.PlatformName))
                {
                    platforms.Add(cfg.PlatformName);
                    configurations.Add(new ArduinoConfiguration(cfg, true));
                    configurations.Add(new ArduinoConfiguration(cfg, false));
                }
            }
        }

        /// <summary>
        /// Returns a new array on each call, so callers cannot change the internal list.
        /// </summary>
        public DeviceInfo[] Configurations
        {
            get { return configurations.ToArray(); }
        }

        public event EventHandler<SourceEventArgs> StatusChanged;

        /// <summary>
        /// The platform name passes through ToPlatformName. The new entries are added Debug first,
        /// each raises StatusChanged and appends its key to the caller's list, and settings are
        /// saved once at the end.
        /// </summary>
        public void AddBoard(string boardId, string platform, PropertyDictionary properties, List<ConfigurationIdentifier> added)
        {
            var cfg = new VisualGDBConfiguration()
            {
                PlatformName = ToPlatformName(platform),
                BuildSettingsExtension = new ArduinoBuildSubsystemSettingsExtension() { BoardID = boardId, Properties = properties },
                DebugSettingsOverride = new EmbeddedDebugSubsystemSettings(),
            };
            project.ProjectSettings.Configurations.Add(cfg);

            Add(new ArduinoConfiguration(cfg, true), added);
            Add(new ArduinoConfiguration(cfg, false), added);
            project.SaveSettings();
        }

        /// <summary>
        /// Loops over a copy so entries can be removed during the loop. Both entries of a matching
        /// board are removed, with a save, an event and a key for each.
        /// </summary>
        public void RemoveBoard(string boardId, List<ConfigurationIdentifier> removed)
        {
            foreach (var cfg in configurations.ToArray())
            {
                if (cfg.BuildSettings?.BoardID == boardId)
                {
                    configurations.Remove(cfg);
                    // The second entry of a board refers to the same configuration object, so this
                    // call finds nothing left to remove and List.Remove just returns false.
                    project.ProjectSettings.Configurations.Remove(cfg.configuration);
                    project.SaveSettings();
                    StatusChanged?.Invoke(this, new SourceEventArgs { Message = cfg.Name, Source = EventOwner.Removed });
                    removed.Add(cfg.Key);
                }
            }
        }

        void Add(ArduinoConfiguration cfg, List<ConfigurationIdentifier> added)
        {
            configurations.Add(cfg);
            StatusChanged?.Invoke(this, new SourceEventArgs { Message = cfg.Name, Source = EventOwner.Added });
            added.Add(cfg.Key);
        }

        /// <summary>
        /// The default list has a single board, "arduino:avr:uno", with no extra properties.
        /// </summary>
        public static List<VisualGDBConfiguration> CreateDefaultConfigurations()
        {
            return new List<VisualGDBConfiguration>()
            {
                new VisualGDBConfiguration()
                {
                    PlatformName = "Arduino Uno",
                    BuildSettingsExtension = new ArduinoBuildSubsystemSettingsExtension() { BoardID = "arduino:avr:uno" },
                }
            };
        }
    }

    /// <summary>
    /// Pairs one stored board configuration with a mode. The two mode entries share the
    /// configuration object, so a change through BuildSettings affects both.
    /// </summary>
    public class ArduinoConfiguration : DeviceInfo
    {
        readonly bool isDebug;
        internal readonly VisualGDBConfiguration configuration;

        public ArduinoConfiguration(VisualGDBConfiguration cfg, bool debug)
        {
            isDebug = debug;
            configuration = cfg;
        }

        public string Mode
        {
            get {
                if (!isDebug)
                    return "Release";
                return "Debug";
            }
        }

        public string PlatformName
        {
            get { return configuration.PlatformName; }
        }

        public string ImplicitConfigurationName => Mode;

        public string ImplicitPlatformName => PlatformName;

        public bool? IsDebug
        {
            get { return isDebug; }
        }

        public string Name
        {
            // Joins mode and platform with "|": "Debug|Arduino Uno".
            get { return Mode + "|" + PlatformName; }
        }

        public ConfigurationIdentifier Key
        {
            get
            {
                return new ConfigurationIdentifier(Mode, PlatformName);
            }
        }

        /// <summary>
        /// The direct cast throws InvalidCastException if the extension has another type; a null
        /// extension gives null, which RemoveBoard handles with "?.".
        /// </summary>
        public ArduinoBuildSubsystemSettingsExtension BuildSettings
        {
            get
            {
                return (ArduinoBuildSubsystemSettingsExtension)configuration.BuildSettingsExtension;
            }
        }
    }

    /// <summary>
    /// Keeps a timestamp list of every file a build depends on in UpToDateChecklist.db, so later
    /// up-to-date checks can compare the files without running the build.
    /// </summary>
    public static class UpToDateChecker
    {
        public static void CreateUpToDateChecklist(string sourceDirectory, PathSegments context)
        {
            try
            {
                // The context must be a ProjectContext4; any other kind throws and ends up in the
                // catch, which deletes the checklist.
                var projectContext = (ProjectContext4)context;
                var checklist = new DependencyDatabaseBuilder(FastDependencyDatabase.DependencyRecordSource.Linker);
                checklist.AddFile(projectContext.ProjectSettings.SavedFileName, false, null);

                HashSet<string> directories, files;
                SourceScanExtensions.LoadSourceFiles(checklist, sourceDirectory, context, out directories, out files, true);
                // Every file in each discovered source directory is recorded, not only the
                // sources, so IsChecklistUpToDate can later spot both edits and new files there.
                foreach (string directory in directories)
                {
                    foreach (string file in Directory.GetFiles(directory))
                        checklist.AddFile(file, false, null);
                }

                var modeSettings = (projectContext.Configuration.Project as ArduinoProjectSubsystemSettings)?.ProjectModeSettings;
                if (modeSettings != null)
                {
                    // Sketches are joined as subdirectory plus backslash plus name, relative to
                    // the project directory; the listed extra files are joined to the project
                    // directory directly.
                    foreach (string sketch in modeSettings.GetAllSketchFiles())
                        checklist.AddFile(Path.Combine(projectContext.ProjectDirectory, modeSettings.SketchSubdirectory + "\\" + sketch), false, null);
                    foreach (string file in modeSettings.OtherFiles)
                        checklist.AddFile(Path.Combine(projectContext.ProjectDirectory, file), false, null);
                }

                // On any failure the old checklist is deleted, so a partial or outdated one can
                // never make the project look up to date.
                checklist.Save(Path.Combine(context.BuildDirectory, "UpToDateChecklist.db"), false, true);
            }
            catch
            {
                DeleteChecklist(context.BuildDirectory);
            }
        }

        /// <summary>
        /// Any doubt gives false, so a build runs: no file, an invalid database, a changed
        /// timestamp, a new file, a directory error or too few records.
        /// </summary>
        public static bool IsChecklistUpToDate(string buildDirectory)
        {
            string checklistFile = Path.Combine(buildDirectory, "UpToDateChecklist.db");
            if (!File.Exists(checklistFile))
                return false;

            var database = new FastDependencyDatabase(checklistFile);
            if (!database.IsValid)
                return false;

            var knownFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            int recordCount = 0;
            foreach (var record in database.AllData)
            {
                // Exact timestamp equality is required; a file that was restored with an older
                // time also counts as changed.
                if (File.GetLastWriteTime(record.Key) != record.Value)
                {
                    Diagnostics2.Log.Info("Arduino project is outdated due to " + record.Key);
                    return false;
                }

                knownFiles.Add(record.Key);
                recordCount++;
            }

            try
            {
                foreach (string directory in database.SourceDirectories)
                {
                    foreach (string file in Directory.GetFiles(directory))
                    {
                        // The set ignores letter case, so a file that differs from its record only
                        // in case is still known and not treated as new.
                        if (!knownFiles.Contains(file))
                        {
                            Diagnostics2.Log.Info("Arduino project is outdated due to new file: " + file);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "Failed to check for new sources in source directories");
                return false;
            }

            // Fewer than 16 records counts as outdated even when every timestamp matches; with 10
            // matching records the result is still false.
            if (recordCount < 16)
            {
                Diagnostics2.Log.Info("Arduino project has too little dependency records: " + recordCount.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deleting is best effort; any error is ignored.
        /// </summary>
        internal static void DeleteChecklist(string buildDirectory)
        {
            try
            {
                string checklistFile = Path.Combine(buildDirectory, "UpToDateChecklist.db");
                if (File.Exists(checklistFile))
                    File.Delete(checklistFile);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Runs the external code-model tool and converts the CodeModel.json it writes into targets.
    /// StartCodeModelQuery must finish writing the file before ParseCodeModel reads it.
    /// </summary>
    private class ArduinoCodeModelBuilder : ProjectBuildBase
    {
        readonly ArduinoProject owner;
        readonly ImageBuilder spiffsSettings;
        readonly string codeModelPath;

        public ArduinoCodeModelBuilder(ArduinoProject owner, BuildEnvironment2 environment)
            : base(owner.ProjectContext, environment)
        {
            this.owner = owner;
            // Unlike CreateSpiffsBuildInfo, this asks for the ImageBuilder subsystem without
            // creating it and throws if it is absent.
            spiffsSettings = owner.ProjectContext.GetSubsystem<ImageBuilder>(false) ?? throw new Exception("Unexpected build subsystem for the advanced Arduino project");
            codeModelPath = Context.BuildDirectory + "\\CodeModel.json";
        }

        /// <summary>
        /// Any failure except a retry request gives a single error result with a placeholder sketch
        /// target, so the project tree can still show the sketch files.
        /// </summary>
        protected override ProjectAnalysisResult[] ParseCodeModel(IEnumerable<string> compilerOutput)
        {
            try
            {
                if (!File.Exists(codeModelPath))
                    throw new Exception("Missing " + codeModelPath);

                var model = (ArduinoCodeModel)JsonSerialization.DeserializeValue(typeof(ArduinoCodeModel), JsonReader.ParseDocument(File.ReadAllText(codeModelPath)), false);
                // Expands "@file" response-file arguments first, so the argument lists used for
                // toolchain and debug-info detection hold the real flags.
                new ResponseFileExpander().ExpandResponseFiles(model);

                var result = new ProjectNodeContext(model);
                result.Folder = new FolderInfo(Context.ProjectDirectory, PathKind.Default);

                string outputFile = null;
                List<string> linkerArgs = KeyValueSplitter.SplitArguments(model.LinkerCommandLine);
                // Only the arguments before "-o" are checked, and the loop stops one short of the
                // end so each flag always has a following value. Example: ["-T", "x.ld", "-o",
                // "a.elf"] gives the script "x.ld" and the output "a.elf".
                for (int i = 0; i < linkerArgs.Count - 1; i++)
                {
                    string arg = linkerArgs[i].Trim('"');
                    if (arg == "-o")
                    {
                        outputFile = linkerArgs[i + 1];
                        break;
                    }

                    // The script is taken from either the separate form "-T x.ld" or the joined
                    // form "-Tx.ld"; the last one seen before "-o" wins.
                    if (arg == "-T")
                        result.LinkerScript = linkerArgs[i + 1].Trim(' ', '"');
                    else if (arg.StartsWith("-T"))
                        result.LinkerScript = arg.Substring(2).Trim();
                }

                if (outputFile == null)
                    outputFile = GetDefaultOutputFile();

                if ((model.Sketch?.Invocations?.Length ?? 0) == 0)
                {
                    bool createdOptionsFile = false;
                    try
                    {
                        // With no sketch invocations, an empty build options file is created if
                        // the tool names one that is missing, so another query has a chance to
                        // succeed.
                        string optionsFileName = model.BuildProperties.FirstOrDefault(p => p.Key == "build.opt.name")?.Value;
                        string buildPath = model.BuildProperties.FirstOrDefault(p => p.Key == "build.path")?.Value;
                        if (optionsFileName != null && buildPath != null)
                        {
                            string optionsFile = Path.Combine(Path.Combine(buildPath, "sketch"), optionsFileName);
                            if (!File.Exists(optionsFile))
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(optionsFile));
                                File.WriteAllText(optionsFile, "");
                                createdOptionsFile = true;
                            }
                        }
                    }
                    catch
                    {
                    }

                    // A RetryRequestedException is rethrown by the catch below, so the caller can
                    // query again instead of getting an error result. If nothing was created, a
                    // plain error is raised.
                    if (createdOptionsFile)
                        throw new ProjectBuildBase.RetryRequestedException();
                    throw new Exception("Arduino code model did not report any sketch sources");
                }

                // The main sketch invocation (".ino.cpp") is moved to the front, because its
                // arguments are used for every sketch input and the others become extra inputs. If
                // no name ends with ".ino.cpp", one whose full path contains ".ino." is used.
                if (model.Sketch.Invocations.Length > 1 && !model.Sketch.Invocations[0].InputFile.EndsWith(".ino.cpp", StringComparison.InvariantCultureIgnoreCase))
                {
                    var mainInvocation = model.Sketch.Invocations.FirstOrDefault(inv => inv.InputFile.EndsWith(".ino.cpp", StringComparison.InvariantCultureIgnoreCase))
                        ?? model.Sketch.Invocations.FirstOrDefault(inv => PathUtil2.ToFullPath(inv.InputFile).ContainsInsensitive(".ino."));
                    if (mainInvocation != null)
                        model.Sketch.Invocations = model.Sketch.Invocations.Except(new[] { mainInvocation }).PrependSlow(mainInvocation).ToArray();
                }

                var sketchTarget = new CodeModel2.ItemTreeNode
                {
                    LinkerArguments = linkerArgs.ToArray(),
                    IsLibrary = false,
                    Output = result.Folder.GetItem(StripQuotes(outputFile)),
                    Inputs = CreateSketchInputs(result.Folder, model.Sketch.Invocations.First(), model) ?? new List<CodeModel2.InputInfo>(),
                    Extension = new SketchFileSet { Files = owner.ProjectModeSettings.OtherFiles.Select(f => result.Folder.GetItem(f)).ToArray() }
                };

                // Extra sketch sources are resolved under the sketch subdirectory; files that do
                // not exist are skipped, and object names are the input name plus ".o".
                foreach (var invocation in model.Sketch.Invocations.Skip(1))
                {
                    try
                    {
                        var source = result.Folder.GetItem(owner.ProjectModeSettings.SketchSubdirectory + "/" + PathUtil2.ToFullPath(invocation.InputFile));
                        if (!File.Exists(source.FullPath))
                            continue;

                        var sourceFile = new CodeModel2.SourceFileInfo(source, result.Folder.GetItem(invocation.InputFile + ".o"), invocation.Arguments);
                        sketchTarget.Inputs.Add(new CodeModel2.InputInfo(sourceFile));
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.Log.Error(ex, "failed to parse additional Arduino inputs");
                    }
                }

                result.CodeModel = new CodeModel2();
                // Targets are keyed by output item, so a later target with the same output
                // replaces an earlier one.
                result.CodeModel.Targets[sketchTarget.Output] = sketchTarget;
                result.PrimaryTarget = sketchTarget;

                if (model.Core != null)
                {
                    var coreTarget = CreateLibraryTarget(model.Core, true);
                    result.CodeModel.Targets[coreTarget.Output] = coreTarget;
                    result.CoreTarget = coreTarget;
                }

                foreach (var library in model.Libraries.EnsureNotNull())
                {
                    var libraryTarget = CreateLibraryTarget(library, false);
                    result.CodeModel.Targets[libraryTarget.Output] = libraryTarget;
                }

                result.Toolchain = DetectToolchain(model, Context.ProjectDirectory);

                bool hasDebugInfo = false;
                foreach (var invocation in model.Sketch.Invocations.EnsureNotNull())
                {
                    foreach (string arg in invocation.Arguments.EnsureNotNull())
                    {
                        // Any argument of a sketch invocation that starts with "-g", such as "-g"
                        // or "-ggdb", counts as debug info; core and library arguments are not
                        // checked.
                        if (arg.StartsWith("-g"))
                        {
                            hasDebugInfo = true;
                            break;
                        }
                    }
                }

                result.LacksDebugInfo = !hasDebugInfo;

                try
                {
                    var dependencies = new ArduinoDependencyCollection();
                    string platformDirectory = model.BuildProperties?.FirstOrDefault(p => p.Key == "runtime.platform.path")?.Value;
                    if (platformDirectory != null)
                    {
                        platformDirectory = Path.GetFullPath(platformDirectory);
                        ArduinoEnvironment.Packages.Refresh(false);
                        // The platform is found by comparing, without regard to letter case, each
                        // installed platform's tool location with runtime.platform.path. A default
                        // key with a null Name means none matched, and no platform dependency is
                        // added.
                        var platformKey = ArduinoEnvironment.Packages.InstalledPlatforms.FirstOrDefault(kv => ArduinoEnvironment.Packages.TryGetLocationForTool(kv.Key) != null && StringComparer.InvariantCultureIgnoreCase.Compare(NativePath.GetFullPathOrNull(ArduinoEnvironment.Packages.TryGetLocationForTool(kv.Key)), platformDirectory) == 0).Key;
                        if (platformKey.Name != null)
                            dependencies.Dependencies.Add(new ArduinoDependencyCollection.Dependency { Key = platformKey, Type = ArduinoDependencyCollection.DependencyType.Platform });
                    }

                    foreach (var library in model.Libraries.EnsureNotNull())
                    {
                        if (library.SourceDirectory != null)
                        {
                            // Libraries located in the platform directory itself are not listed as
                            // separate dependencies.
                            if (platformDirectory == null || !NativePath.ArePathsEqual(library.SourceDirectory, platformDirectory))
                            {
                                // Results come from the project-wide cache; entries with a null
                                // Name, including failed lookups, are left out.
                                var dependency = owner.dependencyCache.GetOrInsert(library.SourceDirectory, dir => GetLibraryDependency(library));
                                if (dependency.Key.Name != null)
                                    dependencies.Dependencies.Add(dependency);
                            }
                        }
                    }

                    // Any failure above leaves Dependencies null, and GetTopBarModel then skips
                    // writing the dependencies file.
                    result.Dependencies = dependencies;
                }
                catch
                {
                }

                return new ProjectNodeContext[] { result };
            }
            catch (ProjectBuildBase.RetryRequestedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log?.WriteLine("Failed to parse code model from " + codeModelPath + ":" + ex.ToString(), false, null);
                if (Log != null)
                {
                    Log.WriteLine("Compiler output:", false, null);
                    foreach (string line in compilerOutput)
                    {
                        // Compiler output is copied to the log without its "===" status lines.
                        if (!line.StartsWith("==="))
                            Log.WriteLine(line, false, null);
                    }
                }

                // The error result keeps the exception and a null model, and lists any outdated
                // packages so the outdated-packages notice can offer a cleanup.
                var errorResult = new ProjectNodeContext(null);
                errorResult.Folder = new FolderInfo(Context.ProjectDirectory, PathKind.Default);
                errorResult.Error = ex;

                try
                {
                    var provider = new ArduinoPackageProvider(ArduinoEnvironment.Packages, null);
                    ArduinoPackageProvider.OutdatedPackage[] outdated = provider.GetOutdatedPackages();
                    if (outdated.Length != 0)
                        errorResult.OutdatedPackages = outdated.ToArray();
                }
                catch (Exception packageException)
                {
                    Diagnostics2.Log.Error(packageException, "failed to locate outdated packages");
                }

                // CreateSketchInputs is called with no invocation and no model, so each sketch
                // input gets only its "-include" arguments and the prototype macro is empty.
                var placeholderTarget = new CodeModel2.ItemTreeNode
                {
                    LinkerArguments = new string[0],
                    IsLibrary = false,
                    Output = errorResult.Folder.GetItem(GetDefaultOutputFile()),
                    Inputs = CreateSketchInputs(errorResult.Folder, null, null) ?? new List<CodeModel2.InputInfo>(),
                    Extension = new SketchFileSet { Files = owner.ProjectModeSettings.OtherFiles.Select(f => errorResult.Folder.GetItem(f)).ToArray() }
                };

                errorResult.CodeModel = new CodeModel2();
                errorResult.CodeModel.Targets[placeholderTarget.Output] = placeholderTarget;
                errorResult.PrimaryTarget = placeholderTarget;
                return new ProjectNodeContext[] { errorResult };
            }
        }

        /// <summary>
        /// The dependency key is read from the author, name and version entries of the library's
        /// properties file. A missing file or any error gives a default dependency with a null
        /// Name.
        /// </summary>
        private ArduinoDependencyCollection.Dependency GetLibraryDependency(ArduinoCodeModel.Library library)
        {
            try
            {
                if (File.Exists(library.ExpectedPropertiesFile))
                {
                    var properties = PropertiesFileParser.Parse(library.ExpectedPropertiesFile);
                    return new ArduinoDependencyCollection.Dependency
                    {
                        Type = ArduinoDependencyCollection.DependencyType.Library,
                        Key = new VisualGDB.Backend.Arduino.ArduinoPackageTypes.PackageKey(properties.GetOrDefault("author"), properties.GetOrDefault("name"), properties.GetOrDefault("version")),
                    };
                }
            }
            catch
            {
            }
            return default(ArduinoDependencyCollection.Dependency);
        }

        /// <summary>
        /// The output file goes in the expanded output subdirectory with ".elf" appended to the
        /// main sketch name; when ToFullPath gives null the name is "output.elf".
        /// </summary>
        private string GetDefaultOutputFile()
        {
            var buildSettings = Context.Configuration.Build as ArduinoBuildSubsystemSettings ?? throw new Exception("The project configuration is missing the Arduino build settings");
            string outputDirectory = Path.Combine(Context.ProjectDirectory, Context.BuildEnv.ExpandVariables(buildSettings.OutputSubdirectory));
            string mainSketch = owner.ProjectModeSettings.MainSketchFile;
            return Path.Combine(outputDirectory, (PathUtil2.ToFullPath(mainSketch) ?? "output") + ".elf");
        }

        /// <summary>
        /// Rewrites the file only when its content differs, so unchanged generated headers keep
        /// their timestamps.
        /// </summary>
        private static void WriteIfModified(StringWriter writer, string path)
        {
            string text = writer.ToString();
            if (!File.Exists(path) || File.ReadAllText(path) != text)
                File.WriteAllText(path, text);
        }

        /// <summary>
        /// Creates one input per sketch file. Each input gets a generated context header through
        /// "-include", plus the main invocation's arguments.
        /// </summary>
        private List<CodeModel2.InputInfo> CreateSketchInputs(FolderInfo rootFolder, ArduinoCodeModel.GCCInvocation mainInvocation, ArduinoCodeModel model)
        {
            var inputs = new List<CodeModel2.InputInfo>();
            string buildDirectory = Context.BuildDirectory;
            var prototypeHeader = Path.Combine(buildDirectory, "GeneratedPrototypes.h");

            using (var pch = new StringWriter())
            {
                pch.WriteLine("//This file is generated by VisualGDB and is used to get accurate IntelliSense");
                pch.WriteLine("#pragma once");
                pch.WriteLine("#include <Arduino.h>");
                pch.WriteLine();
                // This macro name must stay equal to GeneratedPrototypesMacro, which
                // LanguageExtension passes to the code model to locate the prototypes.
                pch.WriteLine("#define DRAVIDOR_ARDUINO_EXPAND_GENERATED_PROTOTYPES \\");

                // Each prototype line ends in a backslash so the macro continues; the blank line
                // written after the loop ends it.
                foreach (var proto in (model?.Prototypes).EnsureNotNull())
                    pch.WriteLine("\t" + proto.Prototype + " \\");

                pch.WriteLine();
                WriteIfModified(pch, prototypeHeader);
            }

            using (var pchHeaders = new StringWriter())
            {
                pchHeaders.WriteLine("#pragma once");
                pchHeaders.WriteLine("#include \"" + prototypeHeader.Replace('\\', '/') + "\"");
                pchHeaders.WriteLine();
                // The counter gives each context header a two-digit index: context_00_...,
                // context_01_...
                int context = 0;
                foreach (var file in owner.ProjectModeSettings.GetAllSketchFiles())
                {
                    var sketchFile = rootFolder.GetItem(owner.ProjectModeSettings.SketchSubdirectory + "/" + file);
                    // PathUtil2.Canonicalize turns the sketch name into the file-name part of the
                    // header name.
                    var contextFile = Path.Combine(buildDirectory,
                        string.Format("context_{0:d2}_{1}.h", context, PathUtil2.Canonicalize(file)));

                    var input = new CodeModel2.InputInfo()
                    {
                        Entry = sketchFile,
                        Source = new CodeModel2.SourceFileInfo(sketchFile, sketchFile.GetRelatedItem(sketchFile.RelativePath + ".o"), new[] { "-include", contextFile }.Concat((mainInvocation?.Arguments).EnsureNotNull()))
                    };

                    Diagnostics2.Log.Info(string.Format("Attaching {0} to {1}...", contextFile, sketchFile));
                    inputs.Add(input);
                    // The header is saved before the current sketch's include is appended. Each
                    // context file therefore includes the prototypes plus all earlier sketches:
                    // for A.ino then B.ino, context_00 has only the prototypes and context_01 also
                    // includes A.ino.
                    WriteIfModified(pchHeaders, contextFile);
                    pchHeaders.WriteLine("#include \"" + sketchFile.FullPath.Replace('\\', '/') + "\"");
                    context++;
                }
            }

            return inputs;
        }

        /// <summary>
        /// Turns a core or library from the JSON into a library target whose header list has every
        /// header found anywhere under its source directory.
        /// </summary>
        private CodeModel2.ItemTreeNode CreateLibraryTarget(ArduinoCodeModel.Library library, bool isCore)
        {
            var libraryFolder = new FolderInfo(library.SourceDirectory, PathKind.Default);
            var headers = new List<ComponentEntry>();
            try
            {
                // A directory that cannot be listed is logged, and the target then has no header
                // list.
                foreach (string file in Directory.GetFiles(StripQuotes(library.SourceDirectory), "*.*", SearchOption.AllDirectories))
                {
                    if (CMakeProjectModel.IsHeaderFile(file))
                        headers.Add(libraryFolder.GetItem(file));
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "Failed to discover headers for " + library.Name);
            }

            var target = new CodeModel2.ItemTreeNode { IsLibrary = true };
            // Entry uses the input path as reported, while the compile source and object paths
            // have quotes removed; a library with no invocations gets an empty input list.
            target.Inputs = library.Invocations?.Select(inv => new CodeModel2.InputInfo
            {
                Entry = libraryFolder.GetItem(inv.InputFile),
                Source = new CodeModel2.SourceFileInfo(libraryFolder.GetItem(StripQuotes(inv.InputFile)), libraryFolder.GetItem(StripQuotes(inv.ObjectFile)), inv.Arguments.EnsureNotNull())
            }).ToList() ?? new List<CodeModel2.InputInfo>();
            target.Extension = new FileItem { IsCore = isCore, Library = library, Files = headers.ToArray() };

            // Every target needs a distinct output item to serve as its key in CodeModel2.Targets,
            // so a library without an archive gets a made-up name: "Wire" becomes
            // "__implicit_Wire.a".
            if (string.IsNullOrEmpty(library.ArchiveFile))
                target.Output = libraryFolder.GetItem("__implicit_" + library.Name + ".a");
            else
                target.Output = libraryFolder.GetItem(StripQuotes(library.ArchiveFile));

            return target;
        }

        /// <summary>
        /// Runs the external tool that writes CodeModel.json into the build directory;
        /// ParseCodeModel later reads that file. The build directory is created first so the
        /// tool can write there.
        /// </summary>
        protected override ProjectBuildBase.BuildSession StartCodeModelQuery(ILineListener listener)
        {
            Directory.CreateDirectory(Context.BuildDirectory);
            CommandLineAction command = spiffsSettings.CreateCodeModelCommand(Context, codeModelPath, true);
            command = command.ExpandVariables(Context.BuildEnv, true);
            var executor = new RunOptions(command, listener, null, RunOptions.Flags.None, null);

            var output = Log?.BeginScope(command, null);
            if (output != null)
            {
                // Each output line goes to the log scope when logging is active.
                executor.LineReceived += (state, line) => output.WriteOutput(line, state == SwitchState.Off);
                // The log scope is disposed when the process exits, so it stays open for all
                // output of the query.
                executor.Exited += exitCode => output.Dispose();
            }

            executor.Start();
            return new ProjectBuildBase.CommandRunnerBase(executor);
        }

        private class ResponseFileExpander
        {
            readonly Dictionary<string, string[]> cache = new Dictionary<string, string[]>();

            public void ExpandResponseFiles(ArduinoCodeModel model)
            {
                ExpandLibrary(model?.Core);
                ExpandLibrary(model?.Sketch);
                foreach (var library in (model?.Libraries).EnsureNotNull())
                    ExpandLibrary(library);
            }

            private void ExpandLibrary(ArduinoCodeModel.Library library)
            {
                foreach (var invocation in (library?.Invocations).EnsureNotNull())
                {
                    if (invocation.Arguments != null)
                    {
                        for (int i = 0; i < invocation.Arguments.Length; i++)
                        {
                            string arg = invocation.Arguments[i]?.Trim('"');
                            // Quotes are trimmed before the "@" check, so a quoted argument such
                            // as "\"@a.rsp\"" is expanded too.
                            if (arg?.StartsWith("@") == true)
                            {
                                string[] expanded = ReadResponseFile(arg.Substring(1));
                                // A missing, unreadable or empty file leaves the "@file" argument
                                // unchanged.
                                if (!expanded.IsNullOrEmpty())
                                {
                                    // The expanded arguments take the place of the "@file"
                                    // argument. Example: ["-c", "@a.rsp", "x.c"] with "-DX -DY" in
                                    // the file gives ["-c", "-DX", "-DY", "x.c"].
                                    invocation.Arguments = invocation.Arguments.Take(i).Concat(expanded).Concat(invocation.Arguments.Skip(i + 1)).ToArray();
                                    // Skips past the inserted arguments, so they are not checked
                                    // for "@" again; in the example i moves from 1 to 2, and the
                                    // loop step then moves it to 3.
                                    i += expanded.Length - 1;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// A file that is missing or fails to read is cached as null, so it is not tried again.
            /// </summary>
            private string[] ReadResponseFile(string path)
            {
                string[] result;
                if (!cache.TryGetValue(path, out result))
                {
                    try
                    {
                        // Splits the file into lines, drops empty ones and splits each trimmed
                        // line into separate arguments.
                        if (File.Exists(path))
                            result = File.ReadAllText(path).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).SelectMany(line => KeyValueSplitter.SplitArguments(line.Trim())).ToArray();
                    }
                    catch
                    {
                    }

                    cache[path] = result;
                }
                return result;
            }
        }
    }

    /// <summary>
    /// Offers the code model's known headers as completions in sketch files.
    /// </summary>
    private class KnownHeaderProvider : IExtraSuggestedHeaderProvider
    {
        readonly ArduinoProject project;

        public KnownHeaderProvider(ArduinoProject project)
        {
            this.project = project;
        }

        public SuggestedHeaderFile[] GetSuggestedHeaderFiles(string sourceFile, string prefix)
        {
            // Suggestions are given only for ".ino" files and only when no prefix has been typed
            // yet.
            if (!sourceFile.EndsWith(SketchExtension, StringComparison.InvariantCultureIgnoreCase))
                return null;
            if (!string.IsNullOrEmpty(prefix))
                return null;

            var context = project.AnalysisResults?.FirstOrDefault() as ProjectNodeContext;
            if (context?.ArduinoModel?.KnownHeaders != null)
            {
                // Headers need a name and at least one library directory; they are sorted by
                // lowercased name and point to the first library directory.
                return context.ArduinoModel.KnownHeaders
                    .Where(h => h.Name != null && (h.LibraryDirectories?.Length ?? 0) > 0)
                    .OrderBy(h => h.Name.ToLower())
                    .Select(h => new SuggestedHeaderFile { Name = h.Name, FullPath = h.LibraryDirectories.First() + "\\" + h.Name })
                    .ToArray();
            }

            return null;
        }
    }

    /// <summary>
    /// Notice shown when the package scan in the error path found outdated package copies; Execute
    /// opens the cleanup window.
    /// </summary>
    private class OutdatedPackagesBar : ITopSourceBarModel, IDisposable, IBasicTopBarFixModel, IHighLevelHeaderDiscoveryTip
    {
        readonly ArduinoProject project;
        readonly ArduinoPackageProvider.OutdatedPackage[] outdatedPackages;

        public INamedCommand[] HideCommands
        {
            get { return null; }
        }

        public OutdatedPackagesBar(ArduinoProject project, ArduinoPackageProvider.OutdatedPackage[] outdatedPackages)
        {
            this.project = project;
            this.outdatedPackages = outdatedPackages;
        }

        public string Text
        {
            get { return string.Format("Found {0} old Arduino package instances that may cause build conflicts with newer ones.", outdatedPackages.Length); }
        }

        public string ButtonText
        {
            get { return "Review and cleanup"; }
        }

        public event EventHandler HighLevelFixAttempted;

        public void Dispose()
        {
        }

        public void DoPeriodicUpdates()
        {
        }

        public void Execute()
        {
            try
            {
                // The code model is reloaded only when the cleanup window returns true.
                if (AppHost.ShowDialog(new ArduinoPackageCleanupWindow(outdatedPackages)).GetValueOrDefault())
                    project.ReloadCodeModel(false, null);
            }
            catch (Exception ex)
            {
                Dialogs2.ReportException(ex);
            }
        }
    }

    /// <summary>
    /// Notice shown when no sketch invocation has a "-g" argument; Execute turns on debug info.
    /// </summary>
    private class BuildSettingsFixBar : ITopSourceBarModel, IDisposable, IBasicTopBarFixModel, IHighLevelHeaderDiscoveryTip
    {
        readonly ArduinoProject project;

        public INamedCommand[] HideCommands
        {
            get { return null; }
        }

        public BuildSettingsFixBar(ArduinoProject project)
        {
            this.project = project;
        }

        public string Text
        {
            get { return "The currently selected Arduino platform produces binaries without debug information. The project will not be debuggable until the build settings are fixed."; }
        }

        public string ButtonText
        {
            get { return "Fix Build Settings"; }
        }

        public event EventHandler HighLevelFixAttempted;

        public void Dispose()
        {
        }

        public void DoPeriodicUpdates()
        {
        }

        public void Execute()
        {
            try
            {
                var buildSettings = project.ProjectSettings.Build as ArduinoBuildSubsystemSettings;
                if (buildSettings == null)
                    throw new Exception("Failed to locate settings object");

                // "-ggdb" is appended to the extra compiler flags, then settings are saved and the
                // code model reloaded, so the next parse can find a "-g" argument.
                buildSettings.ExtraCompilerFlags = buildSettings.ExtraCompilerFlags.EnsureNotNull().AppendSlow("-ggdb").ToArray();
                project.SaveSettings();
                project.ReloadCodeModel(false, null);
            }
            catch (Exception ex)
            {
                Dialogs2.ReportException(ex);
            }
        }
    }

    private class ProgressLineParser : IRecordReader
    {
        /// <summary>
        /// Matches the tool's progress lines and captures the percentage in brackets.
        /// </summary>
        readonly Regex progressRegex = new Regex("^===info \\|\\|\\| Progress \\{0\\} \\|\\|\\| \\[([0-9\\.]+)\\]");

        public int Count
        {
            get { return 10; }
        }

        public void Read(ref string line, ref ProgressInfo progress)
        {
            Match match = progressRegex.Match(line);
            double percent;
            if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out percent))
            {
                // A percentage becomes a fraction from 0 to 1 (for example "[42.5]" gives 0.425),
                // and the line is marked as handled.
                progress = new ProgressInfo { HasProgress = true, Fraction = percent / 100, Handled = true };
                return;
            }

            string[] parts = line.Split(new[] { "|||" }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
            // Other status lines have three parts split at "|||": a "===" kind, a format string
            // and a bracketed list of arguments separated by spaces.
            if (parts.Length == 3 && parts[0].StartsWith("===") && parts[2].StartsWith("[") && parts[2].EndsWith("]"))
            {
                // Each argument is percent-decoded, and five empty strings are appended so the
                // format can refer to up to five more arguments than were given.
                object[] args = parts[2].Trim('[', ']').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(DecodePercentEscapes)
                    .Concat(new[] { "", "", "", "", "" })
                    .Cast<object>()
                    .ToArray();
                try
                {
                    // Example: "===info ||| Using board {0} ||| [uno]" becomes "info: Using board
                    // uno". A format error leaves the line unchanged.
                    line = parts[0].Substring(3).Trim() + string.Format(": " + DecodePercentEscapes(parts[1]), args);
                }
                catch
                {
                }
            }
        }
    }
}
