/*
 * Reads a project's Makefile and its companion make-flags file and derives build paths from them.
 * It takes the target name from the Makefile, and the binary directory and an optional linker
 * script from the flags file. These become build output and linker script paths prefixed with
 * $(BuildDir). The first complete parse is cached in BuildInfo, and GetBuildOutputPath and
 * GetLinkerScriptPath reuse it. The same settings also supply build runners, property pages, code
 * coverage directories and the make directory macro.
 */
using System;
using System.IO;
using System.Windows.Interop;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDBProjectHelpers;
using VisualGDB.Backend.Subsystems;
using BSPEngine;
using System.Diagnostics;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.Make;

internal class MakeBuildSubsystem : BuildSubsystemBase, INodeProcessor, IDisposable, CoverageProvider, IDebugTargetPathMapper
{
    private MakeBuildSubsystemSettings Settings;
    protected ProjectContext4 host;
    private MakeBuildCache BuildInfo;
    private ISubsystem projectInfo;

    public MakeBuildSubsystem(ProjectContext4 gom, MakeBuildSubsystemSettings settings, ISubsystem proj)
    {
        Settings = settings; projectInfo = proj;
        host = gom;
    }

    new public void Dispose()
    {
    }

    public virtual IBuildSubsystemSupport CreateBuildSteps(PathSegments segments)
    {
        return new MakeBuildSupport(segments, Settings);
    }

    public static string ResolveMakePath(string projectSettingsPath, string makefileRelativeName, BuildEnvironment targetIndependentConfig)
    {
        return Makefile.CombinePaths(projectSettingsPath, makefileRelativeName, targetIndependentConfig);
    }

    /// <summary>
    /// Reads the target name from the Makefile and the binary directory from the flags file, and
    /// throws if either is missing. Both values are trimmed and joined with '/', so a BinaryDir of
    /// " Debug " and a target of "app" give "Debug/app". The linker script value is returned
    /// through the out parameter and may be null.
    /// </summary>
    private string parseMakeVars(string makefile, BuildEnvironment targetIndependentConfig, out string linkerScriptMakeVar)
    {
        Makefile makeVars, makeFlags;
        GetRawMakeVars(makefile, targetIndependentConfig, out makeVars, out makeFlags);

        string sourceDirMakeVar = makeVars.GetValue(ProjectVariableNames.TargetName, 0, -1);
        if (sourceDirMakeVar == null)
            throw new Exception("Missing " + ProjectVariableNames.TargetName + " statement in " + makeVars.FilePath);

        string buildDirMakeVar = makeFlags.GetValue(ProjectVariableNames.BinaryDir, 0, -1);
        if (buildDirMakeVar == null)
            throw new Exception("Missing " + ProjectVariableNames.BinaryDir + " statement in " + makeFlags.FilePath);

        linkerScriptMakeVar = makeFlags.GetValue("LINKER_SCRIPT", 0, -1);
        return string.Format("{0}/{1}", buildDirMakeVar.Trim(), sourceDirMakeVar.Trim());
    }

    /// <summary>
    /// Derives the flags file path from the resolved Makefile path and the configured make
    /// configuration name. Both files must exist before either is parsed, otherwise an exception
    /// names the missing file.
    /// </summary>
    private void GetRawMakeVars(string projectSettingsPath, BuildEnvironment targetIndependentConfig, out Makefile makeVars, out Makefile makeFlags)
    {
        string makefilePath = ResolveMakePath(projectSettingsPath, Settings.MakeFilePathRelativeToSourceDir, targetIndependentConfig);
        string makeFlagsPath = MakeBuildProcess.MakeFlagsMakefilePath(makefilePath, Settings.MakeConfigurationName);

        if (!File.Exists(makefilePath))
            throw new Exception("Missing Makefile: " + makefilePath);

        if (!File.Exists(makeFlagsPath))
            throw new Exception("Missing make flags file: " + makeFlagsPath);

        makeVars = new Makefile(makefilePath, null);
        makeFlags = new Makefile(makeFlagsPath, null);
    }

    /// <summary>
    /// Valid becomes true only after every step of UpdateRawMakeVars succeeds, so a failed parse is
    /// retried on the next call. Nothing shown sets it back to false, so the parsed values last for
    /// the life of this object.
    /// </summary>
    private struct MakeBuildCache
    {
        public bool Valid;
        public string BuildDir;
        public string LinkerScript;
    }

    private void UpdateRawMakeVars(ISubsystem projInfo, BuildEnvironment targetIndependentConfig)
    {
        if (BuildInfo.Valid)
            return;

        string makeFile = ResolveMakePath(projInfo.MainSourceDirectoryExpression, Settings.MakeFilePathRelativeToSourceDir, targetIndependentConfig);
        if (!File.Exists(makeFile))
            throw new Exception("Missing makefile: " + makeFile);

        string linkerScriptVar;
        // Prefixes the parsed path with the build directory macro, so "Debug/app" becomes
        // "$(BuildDir)/Debug/app".
        string buildDir = "$(BuildDir)/" + parseMakeVars(projInfo.MainSourceDirectoryExpression, targetIndependentConfig, out linkerScriptVar);
        BuildInfo.BuildDir = buildDir;

        // LinkerScript is set only when the flags file defines LINKER_SCRIPT. Otherwise it stays
        // null, and GetLinkerScriptPath returns null.
        if (linkerScriptVar != null)
            BuildInfo.LinkerScript = "$(BuildDir)/" + linkerScriptVar;

        BuildInfo.Valid = true;
    }

    /// <summary>
    /// Leaves outputDir as the caller passed it and never requests slow incremental builds.
    /// </summary>
    public void ResolveDebugTarget(BuildEnvironment resolver, SourceDirMapping mapper, IDELevelProjectInfoForBuilding info, ref string outputDir, out bool forceSlowIncremental)
    {
        forceSlowIncremental = false;
    }

    public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
    {
        registry.Add("$(BuildDir)", false);
    }

    public void AddBuildSteps(BuildStepInfo step, PathSegments segments)
    {
    }

    public virtual BSPEngine.ToolchainKey ToolchainKey
    {
        get
        {
            return Settings.ToolchainID;
        }
    }

    public string MakeFilePath
    {
        get
        {
            return Settings.MakeFilePathRelativeToSourceDir;
        }
    }

    public virtual BuildSettingsProvider CreateRunner(PathSegments m_2, ITemplateProvider templates, object env)
    {
        return new MakeBuildProcess(m_2, this, Settings, env as IToolchainResolvedEnvironment);
    }

    /// <summary>
    /// Any exception, including a missing Makefile or flags file, makes this return null instead of
    /// propagating.
    /// </summary>
    public VisualGDB.Backend.Subsystems.CodeCoverageInfo GetCodeCoverageInfo(PathSegments info)
    {
        try
        {
            Makefile makeVars, makeFlags;
            GetRawMakeVars(projectInfo.MainSourceDirectoryExpression, info.BuildEnv, out makeVars, out makeFlags);

            ToolFlagsExtendedLinkerGroups flags = makeFlags.ReadToolFlags();
            string outputDir = null;
            // Splits COMMONFLAGS on single spaces and keeps the value of the first -fprofile-dir=
            // option. For example, "-O0 -fprofile-dir=/tmp/cov" gives "/tmp/cov". Without that
            // option, RunTimeDirectoryOnTarget stays null.
            foreach (string token in (flags.COMMONFLAGS ?? "").Split(' '))
                if (token.StartsWith("-fprofile-dir="))
                {
                    outputDir = token.Substring("-fprofile-dir=".Length);
                    break;
                }

            string buildDir = makeFlags.GetValue(ProjectVariableNames.BinaryDir, 0, -1);
            if (buildDir == null)
                throw new Exception("Missing " + ProjectVariableNames.BinaryDir + " statement in " + makeFlags.FilePath);

            CodeCoverageInfo result = new CodeCoverageInfo();
            result.Directories = new CoverageDirectorySet();
            result.Directories.BaseDirectoryOnWindowsMachine = info.ProjectDirectory;
            result.BuildTimeDirectoryIsLocal = false;
            // The build-time coverage directory is the project source directory joined to the
            // BinaryDir value with '/'.
            result.Directories.BuildTimeDirectoryOnBuildMachine = info.ProjectSourceDirectory + '/' + buildDir;
            result.Directories.RunTimeDirectoryOnTarget = outputDir;
            return result;
        }
        catch
        {
            return null;
        }
    }

    public virtual string GetBuildOutputPath(ISubsystem project, BuildEnvironment buildConfig, SourceDirMapping mapping, IDELevelProjectInfoForBuilding info)
    {
        UpdateRawMakeVars(project, buildConfig);
        return BuildInfo.BuildDir;
    }

    public virtual void Process(PropertyPageList pages)
    {
        pages.Add(new MakeBuildPropertyPage.Stub());
        // The test framework page is added only in the Ultimate edition, and only when the project
        // subsystem is neither a BspContext nor one the page reports as unsupported.
        if (EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false) && !(projectInfo is BspContext) && !TestFrameworkPropertyPage.IsUnsupportedProjectSubsystem(projectInfo))
            pages.Add(new TestFrameworkPropertyPage.Stub());
    }

    public bool SupportsBuild { get { return true; } }

    public string MakeDirectoryMacro
    {
        get
        {
            if (Settings.MakeFilePathRelativeToSourceDir == null)
                return "$(SourceDir)";

            // Either separator counts. "build/Makefile" gives "$(SourceDir)/build", while
            // "Makefile" or a null path gives "$(SourceDir)".
            int index = Settings.MakeFilePathRelativeToSourceDir.LastIndexOfAny(new char[] { '\\', '/' });
            if (index == -1)
                return "$(SourceDir)";
            else
                return "$(SourceDir)/" + Settings.MakeFilePathRelativeToSourceDir.Substring(0, index);
        }
    }

    public virtual string GetLinkerScriptPath(PathSegments buildconfig)
    {
        // Takes the subsystem from buildconfig rather than the projectInfo field, but still shares
        // the BuildInfo cache, so whichever call parses first fixes the result.
        UpdateRawMakeVars(buildconfig.GetSubsystem<ISubsystem>(true), buildconfig.BuildEnv);
        return BuildInfo.LinkerScript;
    }
}
