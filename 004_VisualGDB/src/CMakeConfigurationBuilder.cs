/*
 * Builds the CMake setup for one project: the cache variables passed to CMake, the environment
 * variables used when CMake runs, the source, build and binary directories, the generator and the
 * toolchain file. BuildCMakeConfiguration is the entry point. It fills two lists, AllEnv for cache
 * variables and RuntimeEnv for environment variables, in a fixed order, then wraps them into a
 * CMakeConfiguration. Along the way it hands both lists to AddBootstrappingVariables for IDF,
 * Android or plain toolchain-file setup, and then to AddExtensionVariables. For IDF projects
 * without a local tools handle, ImportEnvironmentCache runs the framework's setup scripts once and
 * keeps their resulting variables in a cache file inside the IDF directory. Later calls read that
 * file instead of running the scripts again.
 */
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDBExtensibility;
using VisualGDB.WPF.Embedded;
using CMakeVariable = CMakeConfiguration.CMakeVariable;

/// <summary>
/// Keeps the four inputs given at construction and never reassigns them, so each
/// BuildCMakeConfiguration call starts from new, empty variable lists.
/// </summary>
class CMakeConfigurationBuilder
{
    readonly PathSegments m_Properties;
    /// <summary>
    /// Flags tested bitwise. Summary is passed to ForceCopyBSPFiles as its report switch. Detailed
    /// decides whether ImportEnvironmentCache may run the setup scripts when no cache file exists.
    /// </summary>
    readonly ReportOptions m_Options;
    readonly CMakeBuildSubsystemSettings m_Settings;
    readonly EnvironmentService m_Environment;

    public CMakeConfigurationBuilder(PathSegments properties, ReportOptions options, CMakeBuildSubsystemSettings settings, EnvironmentService environment)
    {
        m_Properties = properties;
        m_Options = options;
        m_Settings = settings;
        m_Environment = environment;
    }

    public const bool AlwaysOn = true;

    const string PathEnvironmentVariableName = "PATH";

    /// <summary>
    /// File name written into the IDF directory. The setup command lines in ImportEnvironmentCache
    /// repeat this name literally, so the two must change together.
    /// </summary>
    public const string EnvCacheFileName = "dravidor_env_cache.txt";

    /// <summary>
    /// Variables are appended in a fixed order, so where a name appears twice, its earlier entry
    /// comes first in Variables. Only the toolchain's internal variables at the end check for
    /// existing names.
    /// </summary>
    public CMakeConfiguration BuildCMakeConfiguration()
    {
        string LocalRootDirectory = m_Environment.GetLocalRootDirectory(m_Properties);

        List<CMakeVariable> AllEnv = new List<CMakeVariable>();
        List<CMakeVariable> RuntimeEnv = new List<CMakeVariable>();
        // The build type starts from the settings. When project-mode settings exist, an IDE
        // configuration name override replaces it after normalisation by GetConfigurationName. Any
        // extension's BuildTypeOverride then replaces it again, and the last such extension wins.
        string expectedConfigurationType = m_Settings.ConfigurationType.ToString();
        var pms = m_Settings.ProjectModeSettings;
        if (pms != null)
        {
            var ctxOverride = m_Properties.IdeInfo?.ConfigurationNameOverride;
            if (ctxOverride != null)
                expectedConfigurationType = GetConfigurationName(ctxOverride, pms.ConfigurationNameCase);
        }

        foreach (var ext in m_Properties.Configuration.Build.Extensions.EnsureNotNull().OfType<MergeableCMakeBuildSubsystemSettingsExtension>())
        {
            if (ext.BuildTypeOverride != null)
                expectedConfigurationType = ext.BuildTypeOverride;

            foreach (var def in ext.AdditionalDefinitions.EnsureNotNull())
                AllEnv.Add(CMakeVariable.FromSingleString(def));
        }

        // Added after the extension definitions, so a CMAKE_BUILD_TYPE given in
        // AdditionalDefinitions precedes this entry.
        AllEnv.Add(new CMakeVariable("CMAKE_BUILD_TYPE", expectedConfigurationType));

        // Second-stage projects never request compile_commands export.
        if (m_Settings.ExportCompileCommands && !m_Properties.IsSecondStageProject)
            AllEnv.Add(new CMakeVariable("CMAKE_EXPORT_COMPILE_COMMANDS", "ON"));

        // Keeps ".." unless BinaryDirectory contains a slash, backslash or '$'. In that case it
        // becomes sourceDirectory made absolute against the normalised local root. Android
        // subdirectories are already appended by then, but Cygwin mapping is not yet applied.
        string binarySubdir = "..";
        string sourceDirectory = PathUtil2.NormalizePath(m_Properties.SourceDirectory.Replace('\\', '/'));

        var toolchain = m_Properties?.Toolchain;
        if (toolchain != null)
        {
            var tcDir = toolchain.ToolchainDirectory;
            // TOOLCHAIN_ROOT is only set when there is a toolchain directory, no compiler wrapper
            // is used, and the environment service reports support for it.
            if (tcDir != null && !toolchain.UseCompilerWrapper && m_Environment.SupportsToolchainRoot)
                AllEnv.Add(new CMakeVariable("TOOLCHAIN_ROOT", tcDir.Replace('\\', '/')));
        }

        // Android subdirectories are appended app first, then the CMakeLists folder. For example,
        // "C:/p" with "app" and "src/main/cpp" gives "C:/p/app/src/main/cpp".
        if (m_Settings.ProjectModeSettings?.EffectiveExtension is CMakeBuildSubsystemSettings.AndroidSettings androidSet)
        {
            if (!string.IsNullOrEmpty(androidSet.AppSubdirectory))
                sourceDirectory = sourceDirectory + "/" + androidSet.AppSubdirectory;
            if (!string.IsNullOrEmpty(androidSet.CMakeListsSubdirectory))
                sourceDirectory = sourceDirectory + "/" + androidSet.CMakeListsSubdirectory;
        }

        if (m_Settings.BinaryDirectory != null && m_Settings.BinaryDirectory.IndexOfAny(new char[] { '\\', '/', '$' }) != -1)
            binarySubdir = PathUtil.MakeAbsolute(
                PathUtil2.NormalizePath(LocalRootDirectory.Replace('\\', '/')),
                sourceDirectory,
                PathSemanticsFlags.Default).Replace('\\', '/');

        // PrefixOnBuildMachine wins. Only for SSH connections that also have a deployment prefix
        // does the prefix fall back to LocalRootDirectory + "/install".
        string explicitPrefix = m_Settings.PrefixOnBuildMachine;
        if (explicitPrefix == null && m_Properties.IsRemoteSSHConnection && !string.IsNullOrEmpty(m_Settings.OptionalDeploymentPrefix))
            explicitPrefix = LocalRootDirectory + "/install";

        if (!string.IsNullOrEmpty(explicitPrefix))
        {
            // On Unix hosts, trailing slashes collapse to exactly one: "/opt/x//" becomes
            // "/opt/x/". Other hosts only get their backslashes converted.
            if (m_Properties.IsUnixHost)
                explicitPrefix = explicitPrefix.TrimEnd(new char[] { '/' }) + '/';
            else
                explicitPrefix = explicitPrefix.Replace('\\', '/');

            // Over SSH the prefix goes into CMAKE_STAGING_PREFIX, because CMAKE_INSTALL_PREFIX is
            // then taken from OptionalDeploymentPrefix below.
            AllEnv.Add(new CMakeVariable(m_Properties.IsRemoteSSHConnection ? "CMAKE_STAGING_PREFIX" : "CMAKE_INSTALL_PREFIX", explicitPrefix));
        }

        if (m_Properties.IsRemoteSSHConnection)
        {
            string optionalPrefix = m_Settings.OptionalDeploymentPrefix;

            if (!string.IsNullOrEmpty(optionalPrefix))
            {
                optionalPrefix = optionalPrefix.TrimEnd(new char[] { '/' }) + '/';
                AllEnv.Add(new CMakeVariable("CMAKE_INSTALL_PREFIX", optionalPrefix));
            }
        }

        // For Cygwin toolchains on non-Unix hosts, both directories are translated through the
        // source directory mapping, keeping the original path when the mapping returns null. The
        // binary path and install prefixes above were built from the unmapped paths.
        if (!m_Properties.IsUnixHost)
        {
            if (m_Properties.Toolchain?.Host == PathMode2.Cygwin)
            {
                sourceDirectory = m_Properties.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(sourceDirectory, m_Properties.BuildEnv, false) ?? sourceDirectory;
                LocalRootDirectory = m_Properties.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(Path.GetFullPath(LocalRootDirectory), m_Properties.BuildEnv, false) ?? LocalRootDirectory;
            }
        }

        // Non-null only for Cygwin toolchains on non-Unix hosts; see GetMakePath.
        string makePath = GetMakePath();

        if (makePath != null)
            AllEnv.Add(new CMakeVariable("CMAKE_MAKE_PROGRAM", makePath));

        bool writeRuntimeEnvironment;
        PythonEnvironment setupCommandExecutor;
        // Framework setup may already choose a toolchain file. Otherwise the toolchain's default
        // file is mapped through the build host, with IsRelative false, so ResolvedPath stays null
        // for it.
        var toolchainFile = AddBootstrappingVariables(AllEnv, RuntimeEnv, LocalRootDirectory, out writeRuntimeEnvironment, out setupCommandExecutor);
        if (!toolchainFile.HasPath && m_Properties.Toolchain?.DefaultToolchainFile is string liveToolchainFile)
            toolchainFile = new ToolchainFile(m_Properties.BuildHost.MapLocalPath(liveToolchainFile), false);

        AddExtensionVariables(AllEnv, RuntimeEnv);

        if (toolchainFile.HasPath)
        {
            // Only paths that are neither rooted nor start with '/' are resolved. Generated
            // (IsRelative) files of GCC projects go under the local root and are force-copied.
            // Anything else is taken relative to the source directory: "cmake/tc.cmake" with
            // source "C:/p" gives "C:/p/cmake/tc.cmake".
            if (!NativePath.IsRootedSafe(toolchainFile.Path) && toolchainFile.Path[0] != '/')
            {
                if (toolchainFile.IsRelative && EnvironmentService.IsGCCProject(m_Properties))
                {
                    toolchainFile.Path = LocalRootDirectory + "/" + toolchainFile.Path;
                    m_Environment.ForceCopyBSPFiles(m_Properties, toolchainFile.Path, (m_Options & ReportOptions.Summary) != 0);
                }
                else
                    toolchainFile.Path = sourceDirectory + "/" + toolchainFile.Path;
            }
            AllEnv.Add(new CMakeVariable("CMAKE_TOOLCHAIN_FILE", toolchainFile.Path));
        }

        // Directories are joined with ':' on Unix hosts and ';' elsewhere, then build-environment
        // variables are expanded and backslashes converted. For example, {"a","b"} on a Unix host
        // gives "a:b".
        if (m_Settings.ExtraModuleDirectories?.Length > 0)
        {
            string separator;
            if (m_Properties.IsUnixHost)
                separator = ":";
            else
                separator = ";";

            AllEnv.Add(new CMakeVariable("CMAKE_MODULE_PATH", m_Properties.BuildEnv.ExpandVariables(string.Join(separator, m_Settings.ExtraModuleDirectories)).Replace('\\', '/')));
        }

        if (m_Settings.ExtraPrefixDirectories?.Length > 0)
        {
            string separator;
            if (m_Properties.IsUnixHost)
                separator = ":";
            else
                separator = ";";

            AllEnv.Add(new CMakeVariable("CMAKE_PREFIX_PATH", m_Properties.BuildEnv.ExpandVariables(string.Join(separator, m_Settings.ExtraPrefixDirectories)).Replace('\\', '/')));
        }

        // CMAKE_COLOR_MAKEFILE is switched off for every generator whose name is not exactly
        // "Ninja" (ordinal comparison). That includes a null generator.
        var effectiveCMakeGenerator = m_Settings.CMakeMakefileType ?? AppHost.ActionRunner.Settings.CMake.DefaultCMakeGenerator;

        if(effectiveCMakeGenerator != "Ninja")
            AllEnv.Add(new CMakeVariable("CMAKE_COLOR_MAKEFILE", "OFF")); 

        // Empty entries are skipped. Each remaining entry is parsed by
        // CMakeVariable.FromSingleString.
        foreach (var v in m_Settings.ExtraConfigurationVariables.EnsureNotNull())
            if (!string.IsNullOrEmpty(v))
                AllEnv.Add(CMakeVariable.FromSingleString(v));

        // PLATFORM comes from the IDE's explicit platform name, and only for local ARM builds that
        // have IDE info.
        if (m_Properties.IsARM && m_Properties.IdeInfo != null && m_Properties.BuildHost == null)
            AllEnv.Add(new CMakeVariable("PLATFORM", m_Properties.IdeInfo.ExplicitPlatformName));

        var bspContext = m_Properties.GetSubsystem<BspContext>(false);

        if (bspContext != null)
        {
            AllEnv.Add(new CMakeVariable("LOCALAPPDATA", AppHost.LocalAppDataDirectory.Replace('\\', '/')));

            if (m_Properties.Toolchain?.Subtype == ToolchainSubtype.ARMCLang && bspContext.Profile is ArmToolchainSettings ntcs)
                if (!string.IsNullOrEmpty(ntcs.ARMClangProcessor))
                    AllEnv.Add(new CMakeVariable("CMAKE_SYSTEM_PROCESSOR", ntcs.ARMClangProcessor));

            // With a translator and an output name, the output is marked resolved before
            // translation. BSP.cmake is written into the output directory only when the
            // translation returns CMake contents. The translator's defines for the BSP version are
            // always added.
            var xlat = bspContext.Profile?.ExternalBSPTranslator;
            if (xlat != null && xlat.Translator != null && xlat.Output.Name != null)
            {
                var tr = xlat.Output;
                tr.IsResolved = true;
                var res = xlat.Translator.Translate(tr);
                if (res.CMakeContents != null)
                    Cleaner.WriteFile(Path.Combine(xlat.Output.Name, "BSP.cmake"), res.CMakeContents);

                foreach (var kv in xlat.Translator.TranslateDefines(bspContext.Profile.BspVersion).EnsureNotNull())
                    AllEnv.Add(new CMakeVariable(kv.Key, kv.Value));
            }
        }

        if (m_Settings.UseCCache)
        {
            List<ZalmeZa.Commands.ModifiedEnvirionment.Record> ccacheVars = new List<ZalmeZa.Commands.ModifiedEnvirionment.Record>();
            // ccache is given the source directory with backslashes. The variables it reports go
            // to the runtime environment, while the executable reference becomes the CCACHE_EXE
            // cache variable with forward slashes.
            string ccacheReference = CCacheEnvironment.CreateEnvironment(ccacheVars, sourceDirectory.Replace('/', '\\'), CCacheEnvironment.CCacheOptions.None, CcacheOptions.LocateMode.Prompt);
            foreach (var cv in ccacheVars)
                RuntimeEnv.Add(new CMakeVariable(cv.VariableName, cv.Value));
            AllEnv.Add(new CMakeVariable("CCACHE_EXE", ccacheReference.Replace('\\', '/')));
        }

        // Internal toolchain variables are added only when no entry with the same name
        // (case-sensitive) exists yet, so every earlier definition takes precedence over them.
        foreach (var s in m_Properties.Toolchain?.InternalToolchainCMakeVariables ?? new string[0])
        {
            var tempIter = new { evar = CMakeVariable.FromSingleString(s) };
            if (!AllEnv.Any(ev => ev.VariableName == tempIter.evar.VariableName))
                AllEnv.Add(tempIter.evar);
        }

        // ToolchainFile receives ResolvedPath, which is null unless the file was a generated
        // relative one, even when CMAKE_TOOLCHAIN_FILE is set.
        return new CMakeConfiguration { LocalSourcesDirectory = LocalRootDirectory, SourceDirectory = sourceDirectory, BuildDirectory = m_Environment.GetBuildDirectory(m_Properties), BinaryPath = binarySubdir, Variables = AllEnv, EnvironmentVariables = RuntimeEnv, GeneratorType = effectiveCMakeGenerator, ToolchainFile = toolchainFile.ResolvedPath, SetupEnvironment = setupCommandExecutor, WriteRuntimeEnvironment = writeRuntimeEnvironment };
    }

    /// <summary>
    /// Adds IDF sdkconfig paths, lets the CMake callback subsystem add debug entries to both lists,
    /// then adds the NRF configuration file. The IDF extension is read from m_Settings.Extension
    /// and the NRF one from the project configuration's build extension.
    /// </summary>
    private void AddExtensionVariables(List<CMakeVariable> cacheVariables, List<CMakeVariable> runtimeVariables)
    {
        var idfExtension = m_Settings.Extension as ESPIDFCMakeBuildSubsystemSettingsExtension;
        if (idfExtension != null && !string.IsNullOrEmpty(idfExtension.SDKConfigFile))
        {
            // Path.Combine keeps SDKConfigFile unchanged if it is rooted. Otherwise "sdkconfig"
            // under "C:/p" gives SDKCONFIG "C:/p/sdkconfig" and SDKCONFIG_DEFAULTS
            // "C:/p/sdkconfig.defaults".
            string sdkConfig = Path.Combine(m_Properties.SourceDirectory, idfExtension.SDKConfigFile).Replace('\\', '/');
            cacheVariables.Add(new CMakeVariable("SDKCONFIG", sdkConfig));
            cacheVariables.Add(new CMakeVariable("SDKCONFIG_DEFAULTS", sdkConfig + ".defaults"));
        }

        m_Properties.GetSubsystem<ICMakeBuildSubsystemCallback>(false)?.PopulateDebugEntries(m_Properties, cacheVariables, runtimeVariables);

        var nrfExtension = m_Properties.Configuration.Build.Extension as NRFConnectCMakeBuildSubsystemSettingsExtension;
        if (nrfExtension != null && !string.IsNullOrEmpty(nrfExtension.ConfigurationFile))
            cacheVariables.Add(new CMakeVariable("CONF_FILE", nrfExtension.ConfigurationFile));
    }

    /// <summary>
    /// Names of the CMakeBuildType enum members, in the enum's value order. That order decides
    /// which approximate match wins in GetConfigurationName.
    /// </summary>
    static string[] KnownConfigurationTypes = Enum.GetValues(typeof(CMakeBuildSubsystemSettings.CMakeBuildType)).OfType<object>().Select(x => x.ToString()).ToArray();

    /// <summary>
    /// A case-insensitive exact match returns the name with its own casing. Failing that, a known
    /// type contained in the name is used, and the last one in enum order wins. Failing that, the
    /// Key part from splitting at a space is used. Finally the case setting is applied: if the enum
    /// has a member Debug, "ARM Debug" with Upper gives "DEBUG".
    /// </summary>
    internal static string GetConfigurationName(string name, CMakeBuildSubsystemSettings.ConfigurationTypeCase caseSetting)
    {
        if (name == null)
            return null;

        string exactMatch = null, approximateMatch = null;
        foreach (var t in KnownConfigurationTypes)
        {
            if (StringComparer.InvariantCultureIgnoreCase.Compare(t, name) == 0)
                exactMatch = name;
            else if (name.IndexOf(t, StringComparison.InvariantCultureIgnoreCase) != -1)
                approximateMatch = t;
        }

        if (exactMatch == null)
            exactMatch = approximateMatch;

        if (exactMatch == null)
            exactMatch = KeyValueSplitter.SplitAtNearestSeparator(name, ' ', name, null).Key;

        switch (caseSetting)
        {
            case CMakeBuildSubsystemSettings.ConfigurationTypeCase.Upper:
                return exactMatch.ToUpper();
            case CMakeBuildSubsystemSettings.ConfigurationTypeCase.Lower:
                return exactMatch.ToLower();
            default:
                return exactMatch;
        }
    }

    /// <summary>
    /// Branches on the effective project-mode extension: IDF settings, Android settings, or none.
    /// Other extension types add nothing in this method. Every path ends in the callback's
    /// AddCMakeSettings, which may replace the setup environment and decide
    /// WriteRuntimeEnvironment; both out values are read back from that context. A default
    /// ToolchainFile has HasPath false.
    /// </summary>
    private ToolchainFile AddBootstrappingVariables(List<CMakeVariable> AllEnv, List<CMakeVariable> RuntimeEnv, string localSourcesDirectory, out bool writeRuntimeEnvironment, out PythonEnvironment setupCommandExecutor)
    {
        ToolchainFile toolchainFile = default;
        var settings = m_Settings.ProjectModeSettings?.EffectiveExtension;

        setupCommandExecutor = null;
        if (settings is CMakeBuildSubsystemSettings.ESPIDFSettings es)
        {
            string idfPath = CheckoutLocator.GetIDFPath(m_Properties, es.IDFCheckout);

            // For ADF checkouts, ADF_PATH is the checkout itself and IDF_PATH is its nested
            // esp-idf folder.
            if (es.IDFCheckout?.Type == IDFCheckoutDatabase.SDKType.ESPADF)
            {
                RuntimeEnv.Add(new CMakeVariable("ADF_PATH", idfPath));
                RuntimeEnv.Add(new CMakeVariable("IDF_PATH", idfPath + "/esp-idf"));
            }
            else
            {
                RuntimeEnv.Add(new CMakeVariable("IDF_PATH", idfPath));
            }

            EspressifToolchainInfo idfInfo = EspressifToolchainInfo.FromToolchain(m_Properties?.Toolchain);
            if (!string.IsNullOrEmpty(idfInfo.ComponentsRoot))
            {
                RuntimeEnv.Add(new CMakeVariable("DRAVIDOR_COMPONENTS_DIR", Path.Combine(idfInfo.ComponentsRoot, IdfNames.ToFolderName(idfInfo.Name)).Replace('\\', '/')));
            }

            // With a build host, the whole environment comes from the script cache. Scripts run
            // there only when Detailed reporting is set, otherwise an existing cache is required.
            if (m_Properties?.BuildHost != null)
            {
                ImportEnvironmentCache(RuntimeEnv, idfPath, (m_Options & ReportOptions.Detailed) != 0);

                if (Platform2.CurrentPlatform == SessionState.Stopped)
                    AddPathVariable(RuntimeEnv, "/opt/homebrew/bin");
            }
            else if (idfInfo.IsESP32)
            {
                // These cache variables and the tools setup below apply only to local ESP32
                // toolchains.
                AllEnv.Add(new CMakeVariable("ESP_PLATFORM", "1"));
                AllEnv.Add(new CMakeVariable("CCACHE_ENABLE", es.UseCCache ? "1" : "0"));

                EspIdfLocations idfToolsHandle = m_Properties.Toolchain?.Sdk as EspIdfLocations;

                if (idfToolsHandle != null)
                {
                    RuntimeEnv.Add(new CMakeVariable("IDF_TOOLS_PATH", idfToolsHandle.EffectiveBaseDirectory));

                    if (!string.IsNullOrEmpty(es.IDFCheckout.Version))
                    {
                        // ESP_IDF_VERSION is the first capture group of the IDFVersionEnv pattern
                        // applied to the checkout version. Nothing is added when the pattern does
                        // not match.
                        var m = AppHost.FrameworkCatalog.SdkManager.Rules.Value.IDFVersionEnv.Match(es.IDFCheckout.Version);
                        if (m.Success)
                            RuntimeEnv.Add(new CMakeVariable("ESP_IDF_VERSION", m.Groups[1].Value));
                    }

                    if (Platform2.IsPrimaryPlatform)
                    {
                        // On the primary platform the environment is computed directly from the
                        // tools handle instead of running scripts.
                        var tools = idfToolsHandle.GetExportEnvironment(idfPath);
                        List<string> RuntimePaths = tools.Paths?.ToList() ?? new List<string>();

                        var p = idfToolsHandle.GetPythonClient(es.IDFCheckout, idfPath);
                        string gitDir = idfToolsHandle.GetKnownToolPath("idf-git", null);

                        // GetKnownToolPath's result is combined with RelativeGitPath and reduced
                        // to its directory. If that throws, gitDir keeps the value
                        // GetKnownToolPath returned.
                        if (!string.IsNullOrEmpty(gitDir))
                        {
                            //IDF_GIT_DIR should point to the directory containing git.exe
                            try
                            {
                                gitDir = Path.GetDirectoryName(Path.Combine(gitDir, AppHost.FrameworkCatalog.SdkManager.Rules.Value.RelativeGitPath));
                            }
                            catch
                            {
                            }
                        }
                        // IDF_GIT_DIR is added even when gitDir is null or empty.
                        RuntimeEnv.Add(new CMakeVariable("IDF_GIT_DIR", gitDir));

                        RuntimeEnv.Add(new CMakeVariable("IDF_PYTHON_DIR", p.PythonLocation));
                        RuntimeEnv.Add(new CMakeVariable("IDF_PYTHON_ENV_PATH", p.InstallPath));

                        setupCommandExecutor = IDFCheckoutManager.ProvideVirtualPythonEnvironment(idfInfo, idfPath, MeldeTia.Settings.YesNoAsk.Ask, p, false);

                        RuntimePaths.Add(p.InstallPath + "/Scripts");
                        if (gitDir != null)
                            RuntimePaths.Add(gitDir);

                        // PATH becomes the tool paths joined with ';', then Path.PathSeparator and
                        // a %PATH% reference. For example, ["C:/t/bin","C:/py/Scripts"] gives
                        // "C:/t/bin;C:/py/Scripts;%PATH%" where the separator is ';'.
                        if (RuntimePaths.Count > 0)
                            RuntimeEnv.Add(new CMakeVariable(PathEnvironmentVariableName,
                            string.Format("{0}{1}%{2}%", string.Join(";", RuntimePaths.ToArray()), Path.PathSeparator, PathEnvironmentVariableName)));

                        // Export variables are appended after PATH, and no names are checked for
                        // duplicates here.
                        foreach (var kv in tools.Environment)
                            RuntimeEnv.Add(new CMakeVariable(kv.Key, kv.Value));
                    }
                    else
                    {
                        ImportEnvironmentCache(RuntimeEnv, idfPath, (m_Options & ReportOptions.Detailed) != 0);

                        if (Platform2.CurrentPlatform == SessionState.Stopped)
                            AddPathVariable(RuntimeEnv, "/opt/homebrew/bin");
                    }
                }
                else
                {
                    // Without a tools handle, the git directory is the parent of the install
                    // prefix, and Python comes from the locator. PATH is built as git dir,
                    // optional ";<venv>\Scripts", then the Python root and %PATH%, e.g.
                    // "C:/g;C:/venv\Scripts;C:/py;%PATH%".
                    var installPath = Path.GetDirectoryName(GitPathLocator.GetIDFInstallationPrefix(GitPathLocator.InstallationRootType.Install));
                    var handle = new PythonClientSubsystem.IdfCheckoutSource(es.IDFCheckout);
                    var pythonConfig = PythonLocator.Instance.EnsurePython(handle);
                    setupCommandExecutor = IDFCheckoutManager.ProvideVirtualPythonEnvironment(idfInfo, idfPath, MeldeTia.Settings.YesNoAsk.Ask, handle, false);

                    RuntimeEnv.Add(new CMakeVariable("IDF_GIT_DIR", installPath));
                    RuntimeEnv.Add(new CMakeVariable("IDF_PYTHON_DIR", pythonConfig.RootPath));
                    var pythonPath = "";
                    if (setupCommandExecutor != null)
                    {
                        RuntimeEnv.Add(new CMakeVariable("IDF_PYTHON_ENV_PATH", setupCommandExecutor.RootPath));
                        pythonPath = ";" + setupCommandExecutor.RootPath + "\\Scripts";
                    }

                    RuntimeEnv.Add(new CMakeVariable(PathEnvironmentVariableName, installPath + pythonPath + ";" + pythonConfig.RootPath + ";%PATH%"));
                }
            }

            // An explicit IDF target wins. Otherwise the target is looked up from the device ID,
            // and nothing is added if that lookup returns null.
            if (!string.IsNullOrEmpty(es.IDFTarget))
                AllEnv.Add(new CMakeVariable("IDF_TARGET", es.IDFTarget));
            else if (!string.IsNullOrEmpty(es.DeviceID))
            {
                var actualTarget = CheckoutLocator.GetIDFTargetFromDeviceID(es.DeviceID, idfPath);
                if (actualTarget != null)
                    AllEnv.Add(new CMakeVariable("IDF_TARGET", actualTarget));
            }

            if (es.EnabledUnitTests != null)
            {
                // TEST_COMPONENTS is a space-separated list, added only when the IDE's CMake info
                // reports unit tests.
                var unitTests = ((ProjectContext4)m_Properties)?.IdeInfo?.CMakeInfo?.HasUnitTests ?? false;
                if (unitTests)
                    AllEnv.Add(new CMakeVariable("TEST_COMPONENTS", string.Join(" ", es.EnabledUnitTests)));
            }
        }
        else if (settings is CMakeBuildSubsystemSettings.AndroidSettings androidSettings)
        {
            // The NDK's own toolchain file is used with IsRelative false, so it is never prefixed
            // and ResolvedPath stays null.
            toolchainFile = new ToolchainFile(AppHost.ActionRunner.Settings.Android.Tools.NDKPath.Replace('\\', '/') + "/build/cmake/android.toolchain.cmake", false);
            RuntimeEnv.Add(new CMakeVariable("JAVA_HOME", AppHost.ActionRunner.Settings.Android.Tools.JDKPath));
            RuntimeEnv.Add(new CMakeVariable("ANDROID_SDK", AppHost.ActionRunner.Settings.Android.Tools.SDKPath));
            RuntimeEnv.Add(new CMakeVariable("ANDROID_NDK", AppHost.ActionRunner.Settings.Android.Tools.NDKPath));

            if (m_Properties.IdeInfo?.ExplicitPlatformName != null)
                AllEnv.Add(new CMakeVariable("ANDROID_ABI", m_Properties.IdeInfo.ExplicitPlatformName));

            string NDKPath = AppHost.ActionRunner.Settings.Android.Tools.NDKPath.Replace('\\', '/');

            if (m_Properties.IdeInfo?.ExplicitPlatformName != null)
                AllEnv.Add(new CMakeVariable("ANDROID_NDK", NDKPath));

            AllEnv.Add(new CMakeVariable("ANDROID_NDK", AppHost.ActionRunner.Settings.Android.Tools.NDKPath.Replace('\\', '/')));

            AllEnv.Add(new CMakeVariable("ANDROID_PLATFORM", androidSettings.AndroidPlatform));
            AllEnv.Add(new CMakeVariable("CMAKE_MAKE_PROGRAM", AppHost.FindTool("make.exe")));
        }
        else if (settings == null)
        {
            // An existing toolchain file is expanded and used as given. Otherwise a generated
            // per-configuration file is chosen when a test framework is present or the toolchain
            // uses no compiler wrapper and the toolchain file is not disabled. That file is marked
            // IsRelative, so BuildCMakeConfiguration resolves it under the local root for GCC
            // projects.
            if (!string.IsNullOrEmpty(m_Settings.ExistingToolchainFile))
                toolchainFile = new ToolchainFile(m_Properties.BuildEnv.ExpandVariables(m_Settings.ExistingToolchainFile), false);
            else if (m_Properties.TestFramework != null || (m_Properties.Toolchain?.UseCompilerWrapper == false && !m_Settings.DisableToolchainFile))
                toolchainFile = new ToolchainFile(CMakeConfigurationFactory.GetLocalCMakeCustomToolchainFileName(m_Properties.IdeInfo?.ConfigurationNameOverride ?? m_Properties.ProjectSettings.ConfigurationName, m_Properties.IsSecondStageProject), true);
        }

        var setupContext = new ToolchainSetupContext { Project = m_Properties, Settings = m_Settings, Extension = settings, CacheVariables = AllEnv, RuntimeVariables = RuntimeEnv, SetupEnvironment = setupCommandExecutor, LocalSourcesDirectory = localSourcesDirectory };
        m_Properties.GetSubsystem<ICMakeBuildSubsystemCallback>(false)?.AddCMakeSettings(setupContext);
        setupCommandExecutor = setupContext.SetupEnvironment;
        writeRuntimeEnvironment = setupContext.WriteRuntimeEnvironment;
        return toolchainFile;
    }

    /// <summary>
    /// Prepends path to the first entry named exactly "PATH". If there is none, adds one that ends
    /// in a %PATH% reference. For example, where Path.PathSeparator is ':', "/x:%PATH%" becomes
    /// "/opt/homebrew/bin:/x:%PATH%".
    /// </summary>
    private static void AddPathVariable(List<CMakeVariable> runtimeEnv, string path)
    {
        for (int i = 0; i < runtimeEnv.Count; i++)
        {
            if (runtimeEnv[i].VariableName == PathEnvironmentVariableName)
            {
                runtimeEnv[i] = new CMakeVariable(PathEnvironmentVariableName, $"{path}{Path.PathSeparator}{runtimeEnv[i].Value}");
                return;
            }
        }

        runtimeEnv.Add(new CMakeVariable(PathEnvironmentVariableName, $"{path}{Path.PathSeparator}%{PathEnvironmentVariableName}%"));
    }

    /// <summary>
    /// The cache file persists in the IDF directory, so the scripts run only while it is missing;
    /// deleting it forces a rerun. When it is missing and runSetupScripts is false, the method
    /// returns without importing anything or throwing.
    /// </summary>
    private void ImportEnvironmentCache(List<CMakeVariable> runtimeEnv, string idfPath, bool runSetupScripts)
    {
        string cacheFile = Path.Combine(idfPath, EnvCacheFileName);

        if (!File.Exists(cacheFile))
        {
            if (!runSetupScripts)
                return;

            CommandLineAction action;
            if (Platform2.IsPrimaryPlatform)
            {
                // The primary platform runs install.bat and export.bat through cmd and dumps `set`
                // into the cache file. If a compatible idf-python install is found, it is
                // prepended to PATH; any failure in that lookup is ignored.
                action = new CommandLineAction { Command = "cmd", Arguments = "/c install.bat && export.bat && set > dravidor_env_cache.txt", WorkingDirectory = idfPath };
                try
                {
                    string version = AppHost.FrameworkCatalog.SdkManager.DetectVersion(idfPath);
                    var pythonTool = AppHost.FrameworkCatalog.SdkManager.GetCompatibleTools(version).FirstOrDefault(t => t.Identity.Name == "idf-python");
                    string pythonDir = pythonTool?.Installs?.FirstOrDefault(inst => inst.InstallPath != null)?.InstallPath;
                    if (pythonDir != null)
                        action.Environment = ModifiedEnvirionment.FromSingleString("PATH=" + pythonDir + ";%PATH%");
                }
                catch
                {
                }
            }
            else
            {
                // Other platforms use $SHELL, or bash if it is unset or empty, to run install.sh,
                // source export.sh and dump `env` into the cache file.
                string shell = Environment.GetEnvironmentVariable("SHELL").ReplaceIfNullOrEmpty("bash");
                string script = "./install.sh && . ./export.sh && env > dravidor_env_cache.txt";
                string arguments = "-c \"" + script + "\"";
                action = new CommandLineAction { Command = shell, Arguments = arguments, WorkingDirectory = idfPath };
                if (Platform2.CurrentPlatform == SessionState.Stopped)
                    action.Environment = ModifiedEnvirionment.FromSingleString("PATH=/opt/homebrew/bin:%PATH%");
            }

            m_Properties.ReportCommand(action.CommandLine, OutputLineType.Raw, action);
            using (var runner = CommandRunner2.CreateLocal())
                runner.RunCommand(action.Command, action.Arguments, idfPath, action.Environment, -1, CommandFlags.None, new OutputLineHandler(m_Properties.ReportLine));

            // The fresh dump is trimmed to the variables the scripts changed or added, then
            // rewritten in place.
            if (File.Exists(cacheFile))
            {
                var cache = EnvCache.Load(cacheFile);
                cache.RemoveUnchangedVariables();
                cache.Save(cacheFile);
            }
        }

        if (!File.Exists(cacheFile))
            throw new Exception("Running setup script did not create " + cacheFile + ". Please double-check the build output.");

        // Maps each name to its position in runtimeEnv; for duplicate names the last position
        // wins. Cached values replace that entry in place, and new names are appended. For
        // example, [IDF_PATH=a] merged with {IDF_PATH=b, X=1} gives [IDF_PATH=b, X=1].
        Dictionary<string, int> indices = new Dictionary<string, int>();
        for (int i = 0; i < runtimeEnv.Count; i++)
            indices[runtimeEnv[i].VariableName] = i;

        foreach (var kv in EnvCache.Load(cacheFile).Values)
        {
            var variable = new CMakeVariable(kv.Key, kv.Value);
            int index;
            if (indices.TryGetValue(kv.Key, out index))
                runtimeEnv[index] = variable;
            else
            {
                indices[kv.Key] = runtimeEnv.Count;
                runtimeEnv.Add(variable);
            }
        }
    }

    /// <summary>
    /// Returns null unless the host is non-Unix and the toolchain is Cygwin. An empty expanded make
    /// command falls back to the toolchain's make tool. On the primary platform, a cmd wrapper is
    /// unwrapped: Command "cmd.exe" with Arguments ` /c "C:\c\make.exe"` gives "C:/c/make.exe". Any
    /// command ending in "cmd" counts as such a wrapper.
    /// </summary>
    private string GetMakePath()
    {
        if (!m_Properties.IsUnixHost)
        {
            var toolchain = m_Properties.Toolchain;
            if (toolchain != null && toolchain.Host == PathMode2.Cygwin)
            {
                CommandLineAction makeCommand = m_Settings.MakeCommandTemplate?.ExpandVariables(m_Properties.BuildEnv, true);
                if (string.IsNullOrEmpty(makeCommand?.Command))
                    return toolchain.GetToolPath(KnownToolchainTool.Make, true);

                string result = makeCommand.Command;
                if (Platform2.IsPrimaryPlatform)
                {
                    string executable = makeCommand.Command.Trim(new char[] { ' ', '"' });
                    if (executable.EndsWith("cmd", StringComparison.InvariantCultureIgnoreCase) || executable.EndsWith("cmd.exe", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (makeCommand.Arguments.Trim().StartsWith("/c ", StringComparison.InvariantCultureIgnoreCase))
                            result = makeCommand.Arguments.TrimStart().Substring(3).Trim(new char[] { ' ', '"' });
                    }
                }
                return result.Replace('\\', '/');
            }
        }
        return null;
    }

    /// <summary>
    /// A mutable struct, so BuildCMakeConfiguration changes Path on its own local copy. IsRelative
    /// marks a generated file that is resolved under the local root, and only such files are
    /// returned by ResolvedPath.
    /// </summary>
    private struct ToolchainFile
    {
        public string Path;
        public bool IsRelative;

        public ToolchainFile(string path, bool isRelative)
        {
            Path = path;
            IsRelative = isRelative;
        }

        public bool HasPath => !string.IsNullOrEmpty(Path);

        public string ResolvedPath
        {
            get
            {
                if (!IsRelative)
                    return null;
                return Path;
            }
        }
    }

    /// <summary>
    /// Holds variables from a KEY=VALUE dump. Load reads a missing file as an empty cache.
    /// </summary>
    private class EnvCache
    {
        public readonly Dictionary<string, string> Values;

        public EnvCache(Dictionary<string, string> vars)
        {
            this.Values = vars;
        }

        public static EnvCache Load(string cacheFileName)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            if (!File.Exists(cacheFileName))
                return new EnvCache(dict);

            var contents = File.ReadAllLines(cacheFileName);
            foreach (var line in contents)
            {
                if (!line.IsNonTrivial())
                    continue;

                // Splits at the first '=' and trims both sides, so "A = /x=y" gives key A and
                // value "/x=y". Lines without '=' and keys that fail Lexer2.IsIdentifier are
                // skipped. A later line with the same key overwrites an earlier one.
                var ind = line.IndexOf('=');
                if (ind != -1)
                {
                    var key = line.Substring(0, ind).Trim();
                    if (!Lexer2.IsIdentifier(key))
                        continue;

                    var val = line.Substring(ind + 1).Trim();
                    dict[key] = val;
                }
            }
            return new EnvCache(dict);
        }

        public void Save(string fileName)
        {
            // Writes one KEY=VALUE line per entry, in the dictionary's enumeration order.
            var toFile = Values.ArraySelect(pair => pair.Key + "=" + pair.Value);
            File.WriteAllLines(fileName, toFile);
        }

        /// <summary>
        /// Drops entries whose value equals this process's current environment value for the same
        /// key. It then drops the shell bookkeeping names listed below, so only what the scripts
        /// changed or added remains.
        /// </summary>
        public void RemoveUnchangedVariables()
        {
            var ee = Environment.GetEnvironmentVariables();

            foreach (string key in ee.Keys)
            {
                string currentVal;

                if (
                    Values.TryGetValue(key, out currentVal) &&
                    currentVal == (string)ee[key])
                    Values.Remove(key);
            }

            foreach (var k in new string[] { "_", "PWD", "SHLVL", "DEBUGINFOD_URLS" })
                Values.Remove(k);
        }
    }
}
