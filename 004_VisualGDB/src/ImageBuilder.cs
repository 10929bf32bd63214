using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Arduino;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using ZalmeZa.Building;
using ZalmeZa.Commands;

/// <summary>
/// The build subsystem of an Arduino project (ArduinoBuildSubsystemSettings; made by
/// ArduinoBuildSubsystemPlugin). The sketch is built by the Arduino builder of the Arduino tools
/// package with the rules of the board's Arduino core (its boards.txt and platform.txt, from the
/// packages installed under the package directories of the Arduino settings), into the output
/// subdirectory of the project; the builder also writes the code model of the sketch
/// (ArduinoCodeModel) that the project reads. The flash file-system (SPIFFS) image of the sketch's
/// data folder is made with the mkspiffs tool of the board's platform.
/// </summary>
internal class ImageBuilder : BuildSubsystemBase
{
    /// <summary>
    /// The folder of a sketch whose files go into its SPIFFS image.
    /// </summary>
    public const string DataSubdirectory = "data";

    /// <summary>
    /// The file (in the build directory) that a build writes the code model of the sketch to.
    /// </summary>
    public const string CodeModelFileName = "CodeModel.json";

    readonly ProjectContext4 _Context;
    readonly ArduinoBuildSubsystemSettings _Settings;
    readonly ISubsystem _ProjectSubsystem;

    public ImageBuilder(ProjectContext4 context, ArduinoBuildSubsystemSettings settings, ISubsystem projectSubsystem)
    {
        _Context = context;
        _Settings = settings;
        _ProjectSubsystem = projectSubsystem;
    }

    public ArduinoBuildSubsystemSettings Settings => _Settings;

    /// <summary>
    /// The board's platform brings the toolchain that builds the sketch, so the settings name none.
    /// </summary>
    public ToolchainKey ToolchainKey => default(ToolchainKey);

    ArduinoProjectModeSettings ModeSettings => (_Context.Configuration.Project as ArduinoProjectSubsystemSettings)?.ProjectModeSettings ?? new ArduinoProjectModeSettings();

    string OutputSubdirectory => string.IsNullOrEmpty(_Settings.OutputSubdirectory) ? "Output" : _Settings.OutputSubdirectory;

    /// <summary>
    /// The folder of the sketch files (the project directory, or its sketch subdirectory).
    /// </summary>
    public string GetSketchDirectory(ProjectContext4 context) => Path.Combine(context.ProjectDirectory, ModeSettings.SketchSubdirectory ?? "");

    /// <summary>
    /// The main sketch file (the first sketch file when none is chosen).
    /// </summary>
    public string GetMainSketchFile(ProjectContext4 context)
    {
        string sketch = ModeSettings.MainSketchFile ?? ModeSettings.GetAllSketchFiles().FirstOrDefault() ?? throw new Exception("The Arduino project contains no sketch files");
        return Path.Combine(GetSketchDirectory(context), sketch);
    }

    /// <summary>
    /// The fully qualified board name of the configuration (vendor:architecture:board), followed by
    /// the board's menu options (":cpu=atmega328,...") that the configuration selected.
    /// </summary>
    public string GetBoardName()
    {
        var extension = _Settings.Extension as ArduinoBuildSubsystemSettingsExtension;
        if (string.IsNullOrEmpty(extension?.BoardID))
            throw new Exception("The project configuration does not specify an Arduino board");
        var options = PropertyDictionary.ReadPropertyDictionary(extension.Properties);
        if (options.Count == 0)
            return extension.BoardID;
        return extension.BoardID + ":" + string.Join(",", options.Select(kv => kv.Key + "=" + kv.Value));
    }

    /// <summary>
    /// The builder names the program after the main sketch ("Sketch.ino" gives "Sketch.ino.elf") in
    /// the build directory; the IDE's target path comes first when it names one.
    /// </summary>
    public string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo)
    {
        if (!string.IsNullOrEmpty(ideInfo?.TargetPath))
            return ideInfo.TargetPath;
        return "$(ProjectDir)/" + OutputSubdirectory + "/" + (ModeSettings.MainSketchFile ?? "output") + ".elf";
    }

    public void ResolveDebugTarget(BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo, ref string outputPath, out bool retry)
    {
        retry = false;
    }

    public bool SupportsBuild => true;

    public IBuildSubsystemSupport CreateBuildSteps(PathSegments context) => new SketchBuild(context, this);

    /// <summary>
    /// The Arduino settings are edited on the project's own pages, so there is no runner.
    /// </summary>
    public BuildSettingsProvider CreateRunner(PathSegments context, ITemplateProvider projectSubsystem, object settings) => null;

    /// <summary>
    /// The builder's build path is the output subdirectory of the project: the objects, the
    /// program, the code model and the up-to-date checklist of the sketch go there.
    /// </summary>
    public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
    {
        registry.Add("$(ProjectDir)/" + OutputSubdirectory, false);
    }

    public void AddBuildSteps(BuildStepInfo steps, PathSegments project) { }

    public void Process(PropertyPageList pages)
    {
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// The Arduino builder of the Arduino tools package; FindExisting gives null when it is not
    /// installed, Install installs it without asking.
    /// </summary>
    public static string LocateTools(CcacheOptions.LocateMode mode) => PackageInstaller.AuxiliaryPackages.Arduino.LocateOrInstall(mode);

    /// <summary>
    /// A library directory of the project's settings: its variables expanded, a relative one taken
    /// from the project directory.
    /// </summary>
    public static string TranslateLibraryPath(PathSegments context, string directory)
    {
        string expanded = context.BuildEnv.ExpandVariables(directory);
        if (string.IsNullOrEmpty(expanded) || Path.IsPathRooted(expanded))
            return expanded;
        return Path.Combine(context.ProjectDirectory, expanded);
    }

    /// <summary>
    /// The builder command that builds a sketch for a board outside any project (the global
    /// library directories only) and writes its code model to codeModelFile.
    /// </summary>
    public static CommandLineAction QueryCodeModel(string sketchFile, string buildDirectory, string codeModelFile, string board)
    {
        return CreateBuilderCommand(sketchFile, buildDirectory, codeModelFile, board, ArduinoEnvironment.LoadSettings().LibraryDirectories, null, true);
    }

    /// <summary>
    /// The builder command for the project's sketch in the context's configuration: it builds the
    /// sketch in the build directory and writes the code model to codeModelFile. With
    /// reportProgress the builder reports its progress in "===" records (ProgressLineParser) rather
    /// than only the compiler's own output.
    /// </summary>
    public CommandLineAction CreateCodeModelCommand(PathSegments context, string codeModelFile, bool reportProgress)
    {
        var libraries = ArduinoEnvironment.LoadSettings().LibraryDirectories.EnsureNotNull().Select(d => context.BuildEnv.ExpandVariables(d))
            .Concat(_Settings.AdditionalLibraryDirectories.EnsureNotNull().Select(d => TranslateLibraryPath(context, d)));

        var extension = _Settings.Extension as ArduinoBuildSubsystemSettingsExtension;
        string[] buildArgs = extension?.ExtraBuildArgs.EnsureNotNull() ?? new string[0];
        string compilerFlags = JoinFlags(_Settings.ExtraCompilerFlags.EnsureNotNull().Concat(buildArgs));
        string linkerFlags = JoinFlags(_Settings.ExtraLinkerFlags.EnsureNotNull().Concat(buildArgs));

        // The extra flags go into the hooks that the compile and link recipes of every Arduino core
        // leave for them; the tool paths that the configuration overrides replace the platform's.
        var preferences = new List<string>();
        if (compilerFlags != "")
        {
            foreach (string language in new[] { "c", "cpp", "S" })
                preferences.Add("compiler." + language + ".extra_flags=" + compilerFlags);
        }
        if (linkerFlags != "")
            preferences.Add("compiler.c.elf.extra_flags=" + linkerFlags);
        foreach (var kv in (extension?.ExplicitToolPaths).EnsureNotNull())
            preferences.Add("runtime.tools." + kv.Key + ".path=" + context.BuildEnv.ExpandVariables(kv.Value));

        return CreateBuilderCommand(GetMainSketchFile(context), context.BuildDirectory, codeModelFile, GetBoardName(), libraries, preferences, reportProgress);
    }

    static string JoinFlags(IEnumerable<string> flags) => string.Join(" ", flags.Where(f => !string.IsNullOrEmpty(f)));

    static string Quote(string text) => "\"" + text + "\"";

    /// <summary>
    /// The Arduino builder run: the hardware and tools of the tools package and of every package
    /// directory, the built-in and the given library directories, the board, the build path and
    /// the preferences, then the sketch.
    /// </summary>
    static CommandLineAction CreateBuilderCommand(string sketchFile, string buildDirectory, string codeModelFile, string board, IEnumerable<string> libraryDirectories, IEnumerable<string> preferences, bool reportProgress)
    {
        if (string.IsNullOrEmpty(buildDirectory))
            throw new Exception("The Arduino project has no build directory");

        string builder = LocateTools(CcacheOptions.LocateMode.ThrowIfMissing);
        string toolsDirectory = Path.GetDirectoryName(builder);
        var args = new List<string> { "-compile", reportProgress ? "-logger=machine" : "-logger=human", "-verbose" };
        args.Add("-hardware " + Quote(Path.Combine(toolsDirectory, "hardware")));
        args.Add("-tools " + Quote(Path.Combine(toolsDirectory, "tools-builder")));
        foreach (string packageDirectory in ArduinoEnvironment.LoadSettings().PackageDirectories.EnsureNotNull())
        {
            string packages = Path.Combine(packageDirectory, "packages");
            args.Add("-hardware " + Quote(packages));
            args.Add("-tools " + Quote(packages));
        }

        args.Add("-built-in-libraries " + Quote(Path.Combine(toolsDirectory, "libraries")));
        foreach (string directory in libraryDirectories.EnsureNotNull().Where(d => !string.IsNullOrEmpty(d)))
            args.Add("-libraries " + Quote(directory));

        args.Add("-fqbn=" + board);
        args.Add("-build-path " + Quote(buildDirectory));
        foreach (string preference in preferences.EnsureNotNull())
            args.Add(Quote("-prefs=" + preference));
        args.Add("-code-model " + Quote(codeModelFile));
        args.Add(Quote(sketchFile));

        return new CommandLineAction
        {
            Command = builder,
            Arguments = string.Join(" ", args),
            WorkingDirectory = Path.GetDirectoryName(sketchFile),
        };
    }

    /// <summary>
    /// Whether the board has a SPIFFS partition: a start and end of it among its properties (the
    /// ESP8266 cores), or a partition table (the ESP32 cores).
    /// </summary>
    public static bool IsSpiffsSupported(Dictionary<string, string> properties)
    {
        if (properties == null)
            return false;
        return (properties.ContainsKey("build.spiffs_start") && properties.ContainsKey("build.spiffs_end")) || properties.ContainsKey("build.partitions");
    }

    /// <summary>
    /// A board property with the properties it refers to ({name}) filled in; null when missing.
    /// Expansion stops after 100 passes so that a value that refers to itself cannot loop forever.
    /// </summary>
    static string GetProperty(Dictionary<string, string> properties, string name)
    {
        string value;
        if (!properties.TryGetValue(name, out value) || value == null)
            return null;
        for (int i = 0; value.Contains("{") && i < 100; i++)
            value = VariableExpander.Expand(value, VariableExpander.BraceSyntax, properties, null, null);
        return value;
    }

    /// <summary>
    /// How the SPIFFS image of the sketch is built for the board of the build properties. Without
    /// a SPIFFS partition (or mkspiffs) the descriptor names no tool; a partition whose place
    /// cannot be read leaves the reason in Error.
    /// </summary>
    public ImageDescriptor CreateImageDescriptor(PathSegments context, Dictionary<string, string> properties)
    {
        string buildDirectory = context.BuildDirectory ?? Path.Combine(context.ProjectDirectory, OutputSubdirectory);
        var result = new ImageDescriptor
        {
            DataDirectory = Path.Combine(GetSketchDirectory(context), DataSubdirectory),
            ImagePath = Path.Combine(buildDirectory, Path.GetFileNameWithoutExtension(ModeSettings.MainSketchFile ?? "output") + ".spiffs.bin"),
        };

        if (!IsSpiffsSupported(properties))
            return result;

        string toolDirectory = GetProperty(properties, "runtime.tools.mkspiffs.path");
        if (toolDirectory != null)
        {
            string tool = GetProperty(properties, "tools.mkspiffs.cmd.windows") ?? GetProperty(properties, "tools.mkspiffs.cmd") ?? "mkspiffs";
            if (Path.GetExtension(tool) == "")
                tool += ".exe";
            result.ToolPath = Path.Combine(toolDirectory, tool);
        }

        try
        {
            if (properties.ContainsKey("build.spiffs_start"))
            {
                long start = PartitionTable.ParseNumber(GetProperty(properties, "build.spiffs_start")) ?? throw new Exception("Invalid build.spiffs_start");
                long end = PartitionTable.ParseNumber(GetProperty(properties, "build.spiffs_end")) ?? throw new Exception("Invalid build.spiffs_end");
                result.Offset = start;
                result.Size = end - start;
                result.BlockSize = (int)(PartitionTable.ParseNumber(GetProperty(properties, "build.spiffs_blocksize")) ?? result.BlockSize);
                result.PageSize = (int)(PartitionTable.ParseNumber(GetProperty(properties, "build.spiffs_pagesize")) ?? result.PageSize);
            }
            else
            {
                string platformDirectory = GetProperty(properties, "runtime.platform.path") ?? throw new Exception("The board properties do not name the platform directory");
                string csvFile = Path.Combine(platformDirectory, "tools", "partitions", GetProperty(properties, "build.partitions") + ".csv");
                string[] lines = File.ReadAllLines(csvFile);
                PartitionTable.PartitionRecord partition = null;
                for (int i = 0; i < lines.Length && partition == null; i++)
                {
                    var record = PartitionTable.PartitionRecord.Parse(csvFile, i, lines[i]);
                    if (record.IsPartition && record.SubType == "spiffs")
                        partition = record;
                }

                if (partition == null)
                    throw new Exception(csvFile + " defines no SPIFFS partition");
                result.Offset = partition.FixedOffset ?? throw new Exception("The SPIFFS partition in " + csvFile + " has no fixed offset");
                result.Size = partition.Size;
            }
        }
        catch (Exception ex)
        {
            result.Error = ex;
        }

        return result;
    }

    /// <summary>
    /// How the SPIFFS image of a sketch is made and where it goes in FLASH: mkspiffs packs the
    /// data folder into an image of the partition's size, with the partition's block and page size.
    /// </summary>
    public class ImageDescriptor
    {
        /// <summary>
        /// The mkspiffs tool of the board's platform; null when the board has no SPIFFS partition.
        /// </summary>
        public string ToolPath;
        public string DataDirectory;
        public string ImagePath;
        public long Offset;
        public long Size;
        public int BlockSize = 4096;
        public int PageSize = 256;

        /// <summary>
        /// Why the partition's offset or size could not be read; null when they were.
        /// </summary>
        public Exception Error;

        public string FileName => Path.GetFileName(ImagePath);

        public CommandLineAction CreateBuildCommand()
        {
            if (ToolPath == null)
                throw new Exception("The selected Arduino board has no SPIFFS partition");
            if (Error != null)
                throw new Exception("Cannot locate the SPIFFS partition: " + Error.Message, Error);

            return new CommandLineAction
            {
                Command = ToolPath,
                Arguments = string.Format("-c \"{0}\" -b {1} -p {2} -s {3} \"{4}\"", DataDirectory, BlockSize, PageSize, Size, ImagePath),
                WorkingDirectory = Path.GetDirectoryName(ImagePath),
            };
        }
    }

    /// <summary>
    /// Builds the sketch with the builder, then records what the build read (the up-to-date
    /// checklist, from the compiler's dependency files) and, when the settings ask for it, makes the SPIFFS image; cleaning deletes the
    /// build directory.
    /// </summary>
    class SketchBuild : ProjectBuildBase2
    {
        readonly PathSegments _Context;
        readonly ImageBuilder _Builder;

        public SketchBuild(PathSegments context, ImageBuilder builder)
        {
            _Context = context;
            _Builder = builder;
        }

        string BuildDirectory => _Context.BuildDirectory ?? throw new Exception("The Arduino project has no build directory");

        public override bool BuildProject(bool rebuild, EventWaitHandle cancelEvent)
        {
            if (rebuild && !CleanProject(cancelEvent))
                return false;

            Directory.CreateDirectory(BuildDirectory);
            string codeModelFile = Path.Combine(BuildDirectory, CodeModelFileName);
            if (!_Context.RunCommandAndWait(_Builder.CreateCodeModelCommand(_Context, codeModelFile, false), BuildMessages2.Normal, CommandFlags.None, true))
                return false;

            // The compiler's dependency files (*.d) in the build directory name every source and
            // header that the build read.
            ArduinoProject.UpToDateChecker.CreateUpToDateChecklist(BuildDirectory, _Context);
            if (!_Builder.Settings.AutoBuildSPIFFSPartition)
                return true;

            var model = (ArduinoCodeModel)JsonSerialization.DeserializeValue(typeof(ArduinoCodeModel), JsonReader.ParseDocument(File.ReadAllText(codeModelFile)), false);
            var properties = new Dictionary<string, string>();
            foreach (var kv in model.BuildProperties.EnsureNotNull())
                properties[kv.Key] = kv.Value;

            var image = _Builder.CreateImageDescriptor(_Context, properties);
            if (image.ToolPath == null || !Directory.Exists(image.DataDirectory))
                return true;
            return _Context.RunCommandAndWait(image.CreateBuildCommand(), BuildMessages2.Normal, CommandFlags.None, true);
        }

        public override bool CleanProject(EventWaitHandle cancelEvent)
        {
            ArduinoProject.UpToDateChecker.DeleteChecklist(BuildDirectory);
            return DeleteBuildDirectory(_Context, BuildDirectory);
        }
    }
}
