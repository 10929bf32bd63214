/*
 * Adapts a CMake project to Android NDK builds: it creates one Debug and one Release configuration
 * per ABI folder found under the NDK's C++ STL libraries, adds an "Android Files" tree rooted at
 * the NDK path, and probes the compiler to get IntelliSense specs. Compiler paths and the clang
 * --target argument come from ToolchainLocator, which scans the generated files in the CMake
 * configuration directory and is cached in _Toolchain for one configuration object at a time. The
 * NDK tree hides folders whose names appear in the ignored-subfolder setting. AddGdbServerLauncher
 * copies a C launcher into the first shared-library target and enables it with a compile
 * definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.CMakeClient;
using BSPEngine;
using CppProjectEngine.Reconstructed;

class AndroidNdkProject : CMakeProject
{
    public AndroidNdkProject(CMakeProjectService context, VisualGDBProjectSettings2 settings, CMakeBuildSubsystemSettings.AndroidSettings androidSettings)
        : base(context, settings)
    {
        _AndroidSettings = androidSettings;
        _NDKFolderFilter = new IgnoredSubfolderSet(AppHost.ActionRunner.Settings.CMake.IngoredCMakeSubfolders);
    }

    protected override DeviceInfo[] CreateConfigurations()
    {
        try
        {
            var ndkLocation = AppHost.ActionRunner.Settings.Android.Tools.NDKPath;
            // The stlport libs folder is tried first and llvm-libc++ only if it is missing; each
            // subdirectory name is taken as an ABI name.
            var libDir      = Path.Combine(ndkLocation, @"sources\cxx-stl\stlport\libs");
            if(!Directory.Exists(libDir))
                libDir = Path.Combine(ndkLocation, @"sources\cxx-stl\llvm-libc++\libs");

            string[] platforms = new string[0];
            if (Directory.Exists(libDir))
                platforms = Directory.GetDirectories(libDir).Select(Path.GetFileName).ToArray();

            // The hard-coded ABIs are used when neither folder exists or the folder is empty, so
            // the list is never empty; these five names give ten configurations.
            if (platforms.Length == 0)
                platforms = new string[] { "armeabi", "armeabi-v7a", "arm64-v8a", "x86", "x86_64" };


            var ret = new List<DeviceInfo>();

            // Each ABI yields a Debug/Release pair, so three ABI folders give six configurations,
            // ordered Debug then Release per ABI.
            foreach (var platform in platforms)
            {
                ret.Add(new BuildConfiguration(this, "Debug", platform));
                ret.Add(new BuildConfiguration(this, "Release", platform));
            }

            return ret.ToArray();
        }
        catch(Exception ex)
        {
            // Any failure, including a null NDKPath reaching Path.Combine, is logged and the base
            // configuration list is used instead.
            Diagnostics2.Log.Error(ex, "Failed to load NDK platform list");
            return base.CreateConfigurations();
        }
    }

    protected override void FillLaunchInfo(CMakeTargetItem target, BuildConfigurationBase configuration, IDELevelProjectInfoForDebugging config)
    {
        FillProjectInfo(config, configuration);
    }

    internal void AddGdbServerLauncher(BuildManager manager)
    {
        try
        {
            // Only SHARED_LIBRARY targets qualify, and the launcher goes into the first one in
            // TargetNodes order.
            var executables = TargetNodes.Where(c => c.Target.RawModel.type == "SHARED_LIBRARY").ToArray();
            if (executables.Length == 0)
                throw new Exception("The project does not contain any shared libraries. gdbserver launcher cannot be added.");
            var launchInTarget = executables[0];
            var localFile = Path.Combine(launchInTarget.Target.SourceDirectory, "gdbserver_launcher.c");
            // An existing copy in the target's source directory is kept as is; otherwise the file
            // is copied from the folder of the executing assembly.
            if (!File.Exists(localFile))
                File.Copy(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "gdbserver_launcher.c"), localFile);

            // The file is added as an absolute entry under the target's source directory, inside a
            // ChangeBatch that is disposed once the addition finishes.
            using (var progress = new ChangeBatch())
                EditManager.AddSourceFolders(launchInTarget.Target, new ComponentEntry[] { new FolderInfo(launchInTarget.Target.SourceDirectory, PathKind.Absolute).CreateEntry("gdbserver_launcher.c") }, progress, null, SourceAdditionOptions.Default);
            EditManager.AddCompileDefinitions(launchInTarget.Target, new string[] { "LAUNCH_GDBSERVER_FROM_APP" });
            AppHost.Invoke(() => Dialogs2.ShowInformation("Added gdbserver_launcher.c to the " + launchInTarget.Label + ". Please ensure it is included in your main library."));
        }
        catch (Exception ex)
        {
            // Errors, including the no-shared-library case, are shown to the user and are not
            // passed to the caller.
            Dialogs2.ReportException(ex);
        }
    }

    SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.ContainerNode CreateAndroidFilesSection()
    {
        // NDKPath may be null here, but GetExtraProjectSections only calls this method when it is
        // non-null.
        var src = new SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.ContainerNode(new FolderInfo(AppHost.ActionRunner.Settings.Android.Tools?.NDKPath, PathKind.Absolute).CreateEntry("."), null, null)
        {
            Resolver = new SubfolderFilter(this),
            ExpandedIcon = CMakeImageIndex.Android,
            Tooltip = "Android Files"
        };
        // The node's children are filled right away, with SubfolderFilter deciding which folders
        // appear.
        RefreshNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>(src, true);
        return src;
    }

    public override IEnumerable<IIdentifiable> GetExtraProjectSections()
    {
        string ndkPath = AppHost.ActionRunner.Settings.Android.Tools?.NDKPath;
        IEnumerable<IIdentifiable> baseResult = base.GetExtraProjectSections();
        // Without an NDK path the base sections are returned unchanged.
        if (ndkPath != null)
            baseResult = baseResult.AppendSlow<IIdentifiable>(CreateAndroidFilesSection());
        return baseResult;
    }

    public override RawGCCSpecs GetCompilerSpecs(ProjectConfiguration configuration, ConfigureOptions options, bool forceCPP)
    {
        // The locator is rebuilt when the configuration differs by reference, so an equal but
        // separate object still causes a full rescan; an invalid configuration directory makes the
        // constructor throw, and that exception leaves this method.
        if (!ReferenceEquals(_Toolchain?.Configuration, configuration))
            _Toolchain = new ToolchainLocator(configuration);

        // The compiler for the requested language is preferred, with the other one as a fallback:
        // if forceCPP is true but only the C compiler was found, GCCPath is used.
        string compiler = forceCPP ? _Toolchain.GXXPath : _Toolchain.GCCPath;
        if (compiler == null)
            compiler = _Toolchain.GXXPath ?? _Toolchain.GCCPath;
        if (compiler == null)
            throw new Exception("Failed to locate the compiler for the current configuration");

        var cFlags = options.Flags;
        // --target is added only when the locator found one and the effective CFLAGS do not
        // already contain it, so it is never passed twice.
        if (_Toolchain.TargetArgument != null && !cFlags.GetEffectiveCFLAGS(false).Contains("--target="))
            cFlags = cFlags.Merge(new ToolFlags() { COMMONFLAGS = "--target=" + _Toolchain.TargetArgument });

        Diagnostics2.Log.Info($"Testing {compiler} with {cFlags.EffectiveCXXFLAGS}...");

        // The probe runs the chosen compiler with the merged flags in "c++" or "c" mode; a null
        // result is logged and still returned to the caller.
        var specs = GccSpecsReader.ReadRawGccSpecs(new CommandInvoker(args => CompilerSpecsProvider.RunCompilerProbe(cFlags, compiler, args, null)), forceCPP ? "c++" : "c", null);
        if (specs == null)
            Diagnostics2.Log.Info("Failed to extract specs");
        else
            Diagnostics2.Log.Info($"Extracted valid specs with {specs.RawIncludeDirs.Count} include dirs and {specs.PreprocessorMacros.Count} macros");
        return specs;
    }

    protected override void FillDebugInfo(IDELevelProjectInfoForDebugging config, BuildConfigurationBase configuration, CMakeTargetItem target)
    {
        FillProjectInfo(config, configuration);
    }

    /// <summary>
    /// ConfigurationName reports the ABI, while the Debug or Release name goes to the base
    /// constructor.
    /// </summary>
    class BuildConfiguration : BuildConfigurationBase
    {
        readonly string _Platform;

        public BuildConfiguration(CMakeProject parentEngine, string targetConfiguration, string targetPlatform) : base(parentEngine, targetConfiguration, null)
        {
            _Platform = targetPlatform;
        }

        public override string ConfigurationName
        {
            get { return _Platform; }
        }
    }

    /// <summary>
    /// Only folders are filtered and files are always included; the other resolver hooks do
    /// nothing.
    /// </summary>
    class SubfolderFilter : IChildResolver
    {
        readonly AndroidNdkProject _Engine;

        public SubfolderFilter(AndroidNdkProject engine)
        {
            _Engine = engine;
        }

        public void PostProcessFile(IRenameable parentLevel, ref BrowseSettings presentationData, ref string customLabel)
        {
        }

        public string GetOutputPath(IRenameable level)
        {
            return null;
        }

        public bool ShouldInclude(IRenameable parent, string path, bool isFolder)
        {
            if (isFolder && _Engine._NDKFolderFilter.IsIgnored(path))
                return false;
            return true;
        }
    }

    class IgnoredSubfolderSet
    {
        readonly HashSet<string> Ignored;
        readonly string _Option;

        public IgnoredSubfolderSet(string option)
        {
            Ignored = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            _Option = option;

            // Names are split on semicolons and are not trimmed, so spaces around a semicolon
            // become part of the name; matching is exact apart from letter case.
            foreach(var x in (option ?? "").Split(new[] { ';' }))
                Ignored.Add(x);
        }

        public bool IsIgnored(string folderName)
        {
            return Ignored.Contains(folderName);
        }
    }

    class ToolchainLocator
    {
        public string GCCPath, GXXPath;
        public string TargetArgument;
        public ProjectConfiguration Configuration;

        public ToolchainLocator(ProjectConfiguration configuration)
        {
            Diagnostics2.Log.Info("Locating Android GCC/clang from CMake...");

            // The configuration directory must exist because both scans below read files under it
            // recursively.
            var conf = configuration.BuildEnv.ExpandVariables("$(CMakeConfigurationDir)");
            Diagnostics2.Log.Info($"Configuration directory: {conf}");
            if (conf == null || !Directory.Exists(conf))
                throw new Exception("Invalid configuration directory");

            var dict = new Dictionary<string, int>();
            // The wildcard also matches other compiler files, so the name check keeps only the C
            // and C++ ones; if several copies set the same language, the last one read wins.
            foreach (var f in Directory.GetFiles(conf, "CMake*Compiler.cmake", SearchOption.AllDirectories))
                if (Path.GetFileName(f).ToLower() == "cmakeccompiler.cmake" || Path.GetFileName(f).ToLower() == "cmakecxxcompiler.cmake")
                {
                    foreach (var l in File.ReadAllLines(f))
                    {
                        // For example, set(CMAKE_CXX_COMPILER "/x/clang++") gives group 1 "CXX"
                        // and group 2 "/x/clang++".
                        var match = _CompilerRe.Match(l);
                        if (match.Success)
                        {
                            if (match.Groups[1].Value == "C")
                                GCCPath = match.Groups[2].Value;
                            if (match.Groups[1].Value == "CXX")
                                GXXPath = match.Groups[2].Value;
                        }
                    }
                }

            int numFiles = 0;
            // Every --target value is counted across all build.make files so that the most common
            // one can be chosen.
            foreach (var f in Directory.GetFiles(conf, "build.make", SearchOption.AllDirectories))
            {
                numFiles++;
                foreach (var l in File.ReadAllLines(f))
                {
                    var match = _TargetRe.Match(l);
                    if (match.Success)
                    {
                        var value = match.Groups[1].Value;
                        dict.TryGetValue(value, out var oldValue);
                        dict[value] = oldValue + 1;
                    }
                }
            }

            Diagnostics2.Log.Info($"Located the following --target specifiers in {numFiles} Android CMake build files:");
            foreach (var kv in dict)
                Diagnostics2.Log.Info($"   {kv.Key} : {kv.Value}");

            // The most frequent value wins, so counts {a:12, b:3} give "a"; ties keep dictionary
            // order because OrderByDescending is stable. An empty dictionary yields a default
            // pair, which leaves TargetArgument null.
            TargetArgument = dict.OrderByDescending(d => d.Value).FirstOrDefault().Key;
            Configuration = configuration;
        }
    }

    readonly CMakeBuildSubsystemSettings.AndroidSettings _AndroidSettings;
    readonly IgnoredSubfolderSet _NDKFolderFilter;
    ToolchainLocator _Toolchain;

    static Regex _CompilerRe = new Regex("set\\(CMAKE_(C|CXX)_COMPILER \"(.*)\"\\)");
    /// <summary>
    /// The pattern needs a space on both sides, so a --target at the very end of a line is not
    /// counted.
    /// </summary>
    static Regex _TargetRe = new Regex(" --target=([^ ]+) ");
}
