/*
 * Runs the Android new-project wizard: a dialog collects mode, project and platform choices, and
 * the code then either writes a CMake-based settings file or creates a project and fills it
 * through an edit context. On the non-CMake path, PopulateProject trims the Debug/Release
 * configurations and has PrepareProjectFiles copy or expand the sources and register them. It
 * optionally converts the project for a Windows-port framework, then turns each kept configuration
 * into a makefile configuration with Android build and debug settings. For Gradle apps with
 * product flavors it asks gradlew for its task list and adds one configuration per flavored build.
 * Many steps report or swallow their own errors, so the wizard can finish with a partly set up
 * project.
 */
using BSPEngine;
using SourceAndHeaderFolders = GalleRio.SourceAndHeaderFolders;
using Dravidor.GUI.Portable.Legacy;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Android;
using VisualGDB.Android.Frameworks;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Interfaces.Plugins;
using static VisualGDB.TestEngine.TestFrameworkDefinition;
using VisualGDBProjectHelpers;

public class AndroidProjectWizard : ProjectWizardBase2
{
    /// <summary>
    /// Returns the created project, or null on the CMake path. An unsupported edition, or any
    /// dialog result other than OK, ends in OperationCanceledException instead of a return value.
    /// </summary>
    public override IVCProject DoRunWizardOrThrowException(IProjectWizard2 projectEngineInstance, string projectDirectory, string projectName)
    {
        // The edition check runs before any dialog, so users without support never see the wizard
        // pages.
        if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
        {
            Dialogs2.ShowError("Your edition of VisualGDB does not support Android projects.");
            throw new OperationCanceledException();
        }
        WizardSelections selections = new WizardSelections(projectDirectory, projectName);
        // All three pages share one WizardSelections instance, and its state is read only after
        // the dialog closes.
        if (new NewProjectDialog("New Android Project", new SourcePageBase[] { selections.ModePage, selections.ProjectPage, selections.PlatformPage }) { ExceptionHandler = Dialogs2.ReportException, Icon = VisualGDB.Properties.Resources.hammer, LogoImage = VisualGDB.Properties.Resources.mainIcon }.RunDialog() != DialogResult.OK)
        {
            bool toolsInstalled = false;
            // If the toolchain probe throws, this counts as no tools installed, so the cancel
            // event is still logged under the no-tools tag.
            try { toolsInstalled = AndroidToolchainDetector.Instance.HasNdk && AndroidToolchainDetector.Instance.HasAnt; } catch { }
            if (toolsInstalled)
                Telemetry.LogSuccess("acancel");
            else
                Telemetry.LogSuccess("acancel_notools");
            throw new OperationCanceledException();
        }
        // Logs which creation mode was chosen. Modes with no case here, such as the Windows port
        // or the executable modes, log nothing.
        switch (selections.ModePage.Mode)
        {
            case ProjectMode.NewProject:
                Telemetry.LogSuccess("anew");
                break;
            case ProjectMode.FromSample:
                Telemetry.LogSuccess("andk");
                break;
            case ProjectMode.JNIOnly:
                Telemetry.LogSuccess("aimp");
                break;
            case ProjectMode.NewLibrary:
                Telemetry.LogSuccess("anewlib");
                break;
        }
        IVCProject project;
        if (selections.ProjectPage.UsesCMake)
        {
            // On this path the .vgdbcmake settings file is the project itself, and
            // CMakeProjectWriter acts as the edit context that collects the added files.
            string projectFile = Path.Combine(projectDirectory, projectName + ".vgdbcmake");

            Directory.CreateDirectory(projectDirectory);
            using (CMakeProjectWriter cmakeEditContext = new CMakeProjectWriter(projectFile, null))
            {
                Directory.CreateDirectory(projectDirectory);
                // No build target exists here, so PopulateProject skips configuration trimming,
                // conversion and the Gradle flavor scan.
                string androidDir = PopulateProject(projectEngineInstance, selections, null, cmakeEditContext, projectDirectory, projectName);
                // PopulateProject returns a directory other than the project directory only for
                // JNI imports that are not copied. Storing $(ProjectDir) in the other case keeps
                // the settings file free of an absolute path.
                if (androidDir == projectDirectory)
                {
                    androidDir = "$(ProjectDir)";
                }

                VisualGDBProjectSettings2 settings = new VisualGDBProjectSettings2(); 
                settings.Project = new AndroidProjectSubsystemSettings { AndroidProjectPath = androidDir };
                // Binaries go to VisualGDB/<platform>/<configuration>, and the APK is looked for
                // under the Gradle output folder for the active build name.
                settings.Build = new CMakeBuildSubsystemSettings
                {
                    BinaryDirectory = "VisualGDB/$(PlatformName)/$(ConfigurationName)",
                    ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings
                    {
                        ProjectGUID = Guid.NewGuid(),
                        AndroidExtension = new CMakeBuildSubsystemSettings.AndroidSettings { AppSubdirectory = selections.ProjectPage.SubProjectDir, OutputSubdirectory = @"build\outputs\apk\$(GradleBuildName)", CMakeListsSubdirectory = selections.ProjectPage.CmakeSourceDir },
                    },
                    CMakeCommand = new CommandLineAction { Command = "$(DRAVIDOR_CMAKE_PATH)" }
                };
                settings.Debug = new AndroidDebugSubsystemSettings
                {
                    LaunchGDBSettings = new GDBLaunchParametersAndroid(),
                    UseLLDB = selections.PlatformPage.UseLLDB
                };
                (settings.Debug as AndroidDebugSubsystemSettings).AdditionalGDBSettings.ExitAction = GDBController.ExitAction.KillApp;
                // The settings file must be on disk before FindProject, which opens the file just
                // written.
                settings.SaveAsOrThrow(projectFile, true);
                projectEngineInstance.Initialize(null);
                projectEngineInstance.FindProject(projectFile);
                // The CMake path hands back no IVCProject; the engine learns about the project
                // only through FindProject above.
                project = null;
            }
        }
        else
        {
            // The project is created and the engine initialized before editing starts. The using
            // block disposes the edit context even if population throws.
            BuildTarget3 buildTarget = projectEngineInstance.CreateProject(projectDirectory, projectName, null);
            projectEngineInstance.Initialize(null);
            using (IProjectEditContext projectEditContext = buildTarget.BeginEdit(null))
            {
                PopulateProject(projectEngineInstance, selections, buildTarget, projectEditContext, projectDirectory, projectName);
                projectEditContext.SetPackageInformation(default(ProjectPackageInformation));
            }
            return buildTarget.VCProject;
        }
        return project;
    }

    /// <summary>
    /// Keeps one Debug and one Release configuration and deletes the other matches, returning null
    /// for a name that has no match. Configurations whose names match neither Debug nor Release are
    /// left alone.
    /// </summary>
    protected void SelectDebugAndReleaseConfigs(IVCProject project, out IVCConfiguration debugConfiguration, out IVCConfiguration releaseConfiguration)
    {
        List<IVCConfiguration> debugMatches = new List<IVCConfiguration>();
        List<IVCConfiguration> releaseMatches = new List<IVCConfiguration>();

        foreach (IVCConfiguration config in project.Configurations)
        {
            // Lowercasing makes the match case-insensitive. Both a bare name such as "Debug" and
            // one with a platform suffix such as "Debug|x64" count.
            string configName = config.Name.ToLower();
            if (configName == "debug" || configName.StartsWith("debug|"))
                debugMatches.Add(config);
            if (configName == "release" || configName.StartsWith("release|"))
                releaseMatches.Add(config);
        }

        if (debugMatches.Count == 0)
            debugConfiguration = null;
        else if (debugMatches.Count == 1)
            debugConfiguration = debugMatches[0];
        else
            debugConfiguration = debugMatches.Find(c => c.NameIncludingPlatform.EndsWith(@"|Win32") || c.NameIncludingPlatform.EndsWith(@"|x86")) ?? debugMatches[0];

        if (releaseMatches.Count == 0)
            releaseConfiguration = null;
        else if (releaseMatches.Count == 1)
            releaseConfiguration = releaseMatches[0];
        else
            releaseConfiguration = releaseMatches.Find(c => c.NameIncludingPlatform.EndsWith(@"|Win32") || c.NameIncludingPlatform.EndsWith(@"|x86")) ?? releaseMatches[0];

        // If one removal throws, the loop stops and the exception is ignored, so later duplicates
        // may remain.
        try
        {
            foreach (IVCConfiguration c in debugMatches.Concat(releaseMatches))
            {
                if (c == debugConfiguration || c == releaseConfiguration)
                    continue;
                c.Remove();
            }
        }
        catch { }
    }

    /// <summary>
    /// Orchestrates creation for both paths and returns the directory that holds the Android
    /// sources. Configuration work happens only when a build target exists.
    /// </summary>
    string PopulateProject(IProjectWizard2 projectEngineInstance, WizardSelections selections, BuildTarget3 buildTarget, IProjectEditContext projectEditContext, string projectDirectory, string projectName)
    {
        IVCConfiguration debugConfiguration = null, releaseConfiguration = null;
        IVCProject nativeProject = buildTarget != null ? buildTarget.VCProject : null;
        if (nativeProject != null)
            SelectDebugAndReleaseConfigs(nativeProject, out debugConfiguration, out releaseConfiguration);
        // Files are copied and registered before any configuration is converted, so the
        // Windows-port step can find template files by name in the project.
        string sourceDirectory = PrepareProjectFiles(selections, projectEditContext, projectDirectory, projectName);

        // This runs only for Windows-port mode with a selected framework that supports porting. It
        // replaces the debug and release variables with newly added Android configurations.
        if (selections.ModePage.Mode == ProjectMode.WindowsPort && selections.ProjectPage.SelectedFramework != null && selections.ProjectPage.UsesWindowsPort && nativeProject != null)
        {
            ReplaceQtAndroidProject(projectEngineInstance, selections, nativeProject, projectEditContext, projectDirectory, ref debugConfiguration, ref releaseConfiguration);
        }

        if (debugConfiguration != null)
            debugConfiguration = CreateMakeConfiguration(selections, buildTarget, debugConfiguration, projectEditContext, true, projectDirectory, projectName);
        if (releaseConfiguration != null)
            releaseConfiguration = CreateMakeConfiguration(selections, buildTarget, releaseConfiguration, projectEditContext, false, projectDirectory, projectName);

        // Flavor configurations are only added for non-CMake Gradle imports where a subproject
        // directory was chosen.
        if (selections.ProjectPage.SubProjectDir != null && !selections.ProjectPage.UsesCMake)
        {
            try
            {
                string gradleProjectDirectory = selections.ProjectPage.SelectedManifest.projectDirectory;
                string buildGradleFile = Path.Combine(Path.Combine(gradleProjectDirectory, selections.ProjectPage.SubProjectDir), "build.gradle");
                // Only build.gradle files that contain productFlavors are scanned; all other
                // projects keep just Debug and Release.
                if (File.Exists(buildGradleFile) && File.ReadAllText(buildGradleFile).Contains("productFlavors"))
                {
                    // Runs "gradlew.bat tasks" in the Gradle project directory, echoing each
                    // output line to the progress log, and takes the collected lines as the
                    // result.
                    List<string> taskLines = AppHost.ActionRunner.RunItemized<List<string>>(reporter =>
                    {
                        CapturedProcess gradleProcess = new CapturedProcess(Path.Combine(gradleProjectDirectory, "gradlew.bat"), "tasks", gradleProjectDirectory, null, (source, line) => reporter.AppendLogLine(line), false);
                        return gradleProcess.RunToCompletion(true, false);
                    }, "Querying Gradle flavors", default(ErrorHandler), new string[] { "Querying Gradle flavors" });

                    // A task line such as "assembleFreeDebug - Assembles the FreeDebug build"
                    // gives group 1 "FreeDebug". The plain Debug and Release builds and any build
                    // whose second group is "Test" are skipped.
                    Regex assembleTaskRegex = new Regex("^assemble([^ ]+) - Assembles the ([^ ]+) build");
                    List<string> flavorBuilds = new List<string>();
                    foreach (string line in taskLines)
                    {
                        Match m = assembleTaskRegex.Match(line);
                        if (m.Success && m.Groups[1].Value != "Debug" && m.Groups[1].Value != "Release" && m.Groups[2].Value != "Test")
                            flavorBuilds.Add(m.Groups[1].Value);
                    }

                    Dictionary<string, bool> projectsToBuild = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
                    // Maps this project's path to true; the same map is passed as options for
                    // every flavor configuration.
                    projectsToBuild[nativeProject.FullPath] = true;
                    foreach (string flavorBuild in flavorBuilds)
                    {
                        bool isDebug;
                        string flavor;
                        // The suffix sets the build type and the rest is the flavor: "FreeDebug"
                        // minus its 5-character suffix gives "Free", and "PaidRelease" minus its 7
                        // characters gives "Paid". Names with neither suffix are skipped.
                        if (flavorBuild.EndsWith("Debug"))
                        {
                            isDebug = true;
                            flavor = flavorBuild.Remove(flavorBuild.Length - 5);
                        }
                        else if (flavorBuild.EndsWith("Release"))
                        {
                            isDebug = false;
                            flavor = flavorBuild.Remove(flavorBuild.Length - 7);
                        }
                        else
                            continue;

                        // The new configuration is named after the full build name and cloned from
                        // the matching base configuration. It then gets its own Gradle settings,
                        // with the flavor passed as an override.
                        IMakeConfiguration flavorConfiguration = nativeProject.AddMakeConfiguration((isDebug ? debugConfiguration : releaseConfiguration) as IMakeConfiguration, flavorBuild);
                        CreateMakeConfiguration(selections, buildTarget, flavorConfiguration, projectEditContext, isDebug, projectDirectory, projectName, flavor);
                        projectEngineInstance.SetOptions(flavorBuild, projectsToBuild);
                    }
                }
            }
            catch (Exception ex) { Dialogs2.ReportException(ex); }
        }

        return sourceDirectory;
    }

    /// <summary>
    /// Converts the project for a Windows-port framework. The kept configurations become MSBuild
    /// ones that get the framework's include paths, macros, libraries and project references, and
    /// two new "(Android)" makefile configurations are handed back through the ref parameters. Any
    /// exception is reported, and the ref values may then be only partly updated.
    /// </summary>
    private static void ReplaceQtAndroidProject(IProjectWizard2 projectEngineInstance, WizardSelections selections, IVCProject nativeProject, IProjectEditContext projectEditContext, string projectDirectory, ref IVCConfiguration debugConfiguration, ref IVCConfiguration releaseConfiguration)
    {
        try
        {
            // When no configuration matched, fresh Debug and Release MSBuild configurations are
            // added, so the project keeps a Windows build beside the Android ones.
            IMSBuildConfiguration debugMSBuildConfiguration = debugConfiguration == null ? nativeProject.AddMSBuildConfiguration("Debug") : debugConfiguration.ConvertToMSBuildConfiguration();
            IMSBuildConfiguration releaseMSBuildConfiguration = releaseConfiguration == null ? nativeProject.AddMSBuildConfiguration("Release") : releaseConfiguration.ConvertToMSBuildConfiguration();
            debugMSBuildConfiguration.SetBasicSettings(true);
            releaseMSBuildConfiguration.SetBasicSettings(false);

            AndroidFramework framework = selections.ProjectPage.SelectedFramework;
            AndroidFramework.WindowsPortSettings settings = framework.WindowsPort;
            string frameworkDirectory = Path.GetDirectoryName(framework.XMLFilePath);

            if (settings.IncludeDirectories != null)
            {
                string[] dirsAbsolute = framework.ConvertDirectoriesToAbsolute(settings.IncludeDirectories);
                // The framework's directories come first and the project's jni folder last, for
                // example "A;B;$(ProjectDir)\jni". The previous value is replaced, not extended.
                debugMSBuildConfiguration.IncludeDirectories = string.Join(";", dirsAbsolute) + @";$(ProjectDir)\jni";
                releaseMSBuildConfiguration.IncludeDirectories = string.Join(";", dirsAbsolute) + @";$(ProjectDir)\jni";
            }

            if (settings.PreprocessorMacros != null)
            {
                // Framework macros are appended after the existing ones with ";" separators, while
                // AdditionalDependencies below replaces the existing value.
                debugMSBuildConfiguration.PreprocessorMacros = debugMSBuildConfiguration.PreprocessorMacros + ";" + string.Join(";", settings.PreprocessorMacros);
                releaseMSBuildConfiguration.PreprocessorMacros = releaseMSBuildConfiguration.PreprocessorMacros + ";" + string.Join(";", settings.PreprocessorMacros);
            }

            if (!string.IsNullOrEmpty(settings.AdditionalDependencies))
            {
                debugMSBuildConfiguration.AdditionalDependencies = settings.AdditionalDependencies;
                releaseMSBuildConfiguration.AdditionalDependencies = settings.AdditionalDependencies;
            }

            if (settings.AdditionalLibraryDirectories != null)
            {
                string[] libraryDirsAbsolute = framework.ConvertDirectoriesToAbsolute(settings.AdditionalLibraryDirectories);
                // Library directories are appended to the existing value, separated by ";".
                debugMSBuildConfiguration.AdditionalLibraryDirectories = (string.IsNullOrEmpty(debugMSBuildConfiguration.AdditionalLibraryDirectories) ? "" : debugMSBuildConfiguration.AdditionalLibraryDirectories + ";") + string.Join(";", libraryDirsAbsolute);
                releaseMSBuildConfiguration.AdditionalLibraryDirectories = (string.IsNullOrEmpty(releaseMSBuildConfiguration.AdditionalLibraryDirectories) ? "" : releaseMSBuildConfiguration.AdditionalLibraryDirectories + ";") + string.Join(";", libraryDirsAbsolute);
            }

            int visualStudioVersion = AppHost.ActionRunner.IdeVersion;
            // Each referenced project's file path is recorded with false. The same map is passed
            // as options for both Android configurations.
            Dictionary<string, bool> v2ProjectsAsIs = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
            if (settings.ReferencedProjects != null)
            {
                foreach (AndroidFramework.ReferencedProject referencedProject in settings.ReferencedProjects)
                {
                    // A reference applies only when the running IDE version lies within its range,
                    // both limits included.
                    if (visualStudioVersion >= referencedProject.MinVSVersion && visualStudioVersion <= referencedProject.MaxVSVersion)
                    {
                        try
                        {
                            string fullPath = Path.Combine(frameworkDirectory, referencedProject.RelativePath);
                            // For a missing file the user may skip the reference or browse for it.
                            // If the chosen file still does not exist, the exception is reported
                            // for this reference only and the loop goes on.
                            if (!File.Exists(fullPath))
                            {
                                if (!Dialogs2.AskYesNo("The referenced project file " + fullPath + " was not found! Locate it manually?"))
                                    continue;
                                OpenFileDialog gg = new OpenFileDialog();
                                gg.FileName = "";
                                gg.Filter = "Visual C++ Project Files|*.vcxproj;*.vcproj";
                                gg.CheckFileExists = true;
                                if (gg.ShowDialog() == DialogResult.OK)
                                    fullPath = gg.FileName;
                                if (!File.Exists(fullPath))
                                    throw new FileNotFoundException(fullPath + @" not found.");
                            }

                            BuildTarget3 referencedTarget = projectEngineInstance.FindProject(fullPath);
                            nativeProject.AddProjectReference(referencedTarget.VCProject);
                            v2ProjectsAsIs[referencedTarget.ProjectFilePath] = false;
                        }
                        catch (Exception ex) { Dialogs2.ReportException(ex); }
                    }
                }
            }

            // Output and launch folders are set only when the framework names them, and each gets
            // a trailing backslash.
            if (!string.IsNullOrEmpty(settings.DebugDirectoryName))
                debugMSBuildConfiguration.OutputDirectoryName = @"$(SolutionDir)" + settings.DebugDirectoryName + @"\";
            if (!string.IsNullOrEmpty(settings.ReleaseDirectoryName))
                releaseMSBuildConfiguration.OutputDirectoryName = @"$(SolutionDir)" + settings.ReleaseDirectoryName + @"\";
            if (!string.IsNullOrEmpty(settings.LaunchSubdirectory))
            {
                debugMSBuildConfiguration.DebugDirectory = @"$(ProjectDir)" + settings.LaunchSubdirectory + @"\";
                releaseMSBuildConfiguration.DebugDirectory = @"$(ProjectDir)" + settings.LaunchSubdirectory + @"\";
            }
            // These null-based makefile configurations replace the caller's variables, so
            // PopulateProject then fills in Android settings on them, not on the MSBuild
            // configurations.
            debugConfiguration = nativeProject.AddMakeConfiguration(null, "Debug (Android)");
            projectEngineInstance.SetOptions(debugConfiguration.Name, v2ProjectsAsIs);
            releaseConfiguration = nativeProject.AddMakeConfiguration(null, "Release (Android)");
            projectEngineInstance.SetOptions(releaseConfiguration.Name, v2ProjectsAsIs);

            // Template files marked as not portable stay in the project but are excluded from both
            // Windows builds.
            if (selections.ProjectPage.SelectedTemplate.NonPortableFiles != null)
            {
                foreach (string NonPortableFile in selections.ProjectPage.SelectedTemplate.NonPortableFiles)
                {
                    IProjectFile fileInProject = nativeProject.TryGetFileByName(NonPortableFile);
                    if (fileInProject != null)
                    {
                        fileInProject.ExcludeFromBuild(debugMSBuildConfiguration.NameIncludingPlatform, true);
                        fileInProject.ExcludeFromBuild(releaseMSBuildConfiguration.NameIncludingPlatform, true);
                    }
                }
            }
            // The init file is copied into the project, overwriting any existing copy, and is
            // excluded from both Android builds.
            if (!string.IsNullOrEmpty(settings.InitFile))
            {
                File.Copy(Path.Combine(frameworkDirectory, settings.InitFile), Path.Combine(projectDirectory, settings.InitFile), true);
                projectEditContext.AddFile(Path.Combine(projectDirectory, settings.InitFile));
                IProjectFile fileInProject = nativeProject.TryGetFileByName(settings.InitFile);
                if (fileInProject != null)
                {
                    fileInProject.ExcludeFromBuild(debugConfiguration.NameIncludingPlatform, true);
                    fileInProject.ExcludeFromBuild(releaseConfiguration.NameIncludingPlatform, true);
                }
            }
        }
        catch (Exception ex) { Dialogs2.ReportException(ex); }
    }

    /// <summary>
    /// Walks a directory tree and adds every file with a path relative to targetDirectory.
    /// Subfolders in the project mirror the subdirectories on disk.
    /// </summary>
    void AddJavaAndNativeFilesRecursively(IProjectEditContext targetProject, string targetDirectory, SourceAndHeaderFolders destFolders, string directory, string[] filesToAvoidGenerating)
    {
        foreach (string file in Directory.GetFiles(directory))
        {
            string fullPath = file;
            string ext = Path.GetExtension(file).ToLower();
            // The extension is lowercased first, so ".H" and ".HPP" also count as headers; every
            // other file goes to the source folder.
            GalleRio.IProjectFolderEditContext addTo = (ext == @".h" || ext == @".hpp") ? destFolders.Headers : destFolders.Sources;
            bool addAsProjectFile = false;
            // Names in this list are matched case-insensitively and added as plain project files
            // rather than into the categorized folders.
            if (filesToAvoidGenerating != null)
            {
                foreach (string s in filesToAvoidGenerating)
                {
                    if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(fullPath), s) == 0)
                    {
                        addAsProjectFile = true;
                        break;
                    }
                }
            }
            // A file that cannot be added is skipped without any report.
            try
            {
                if (addAsProjectFile)
                    targetProject.AddFile(NativePath.GetRelativePath2(targetDirectory, fullPath, false));
                else
                    addTo.AddFile(NativePath.GetRelativePath2(targetDirectory, fullPath, false), null, false);
            }
            catch { }
        }
        foreach (string dir in Directory.GetDirectories(directory))
        {
            AddJavaAndNativeFilesRecursively(targetProject, targetDirectory, destFolders.MakeSubfolders(Path.GetFileName(dir)), dir, filesToAvoidGenerating);
        }
    }

    /// <summary>
    /// Registers an Android project's manifest, jni sources and Java sources, and makes
    /// local.properties point at the configured SDK. With a subdirectory, the manifest is found
    /// through GradleProject.FindManifest, and all later lookups happen inside that subdirectory.
    /// </summary>
    void ApplyCommonAndroidSettings(IProjectEditContext projectEditContext, string androidProjectDir, string subdirectory = null)
    {
        string manifestFile = Path.Combine(androidProjectDir, @"AndroidManifest.xml");
        string projectDir = Path.GetDirectoryName(projectEditContext.FullProjectPath);
        if (!string.IsNullOrEmpty(subdirectory))
        {
            manifestFile = GradleProject.FindManifest(androidProjectDir, subdirectory);
            androidProjectDir = Path.Combine(androidProjectDir, subdirectory);
        }
        // FindManifest may return null, and then no manifest is added.
        if (manifestFile != null && File.Exists(manifestFile))
            projectEditContext.AddFile(NativePath.GetRelativePath2(projectDir, manifestFile, false));

        // The ndk-build makefiles in jni are registered as plain files, not as sources.
        string androidMkDir = Path.Combine(androidProjectDir, @"jni");
        if (Directory.Exists(androidMkDir))
            AddJavaAndNativeFilesRecursively(projectEditContext, projectDir, projectEditContext.CategorizedFolders, androidMkDir, new string[] { @"android.mk", @"application.mk" });
        string javaSourceDir = Path.Combine(androidProjectDir, @"src");
        if (Directory.Exists(javaSourceDir))
        {
            // Java sources and any headers under src share one "Java Source Files" folder.
            GalleRio.IProjectFolderEditContext javaSourceFolder = (GalleRio.IProjectFolderEditContext)projectEditContext.RootFolder.AddFolder("Java Source Files", @"java");
            AddJavaAndNativeFilesRecursively(projectEditContext, projectDir, new SourceAndHeaderFolders(javaSourceFolder, javaSourceFolder), javaSourceDir, null);
        }

        // Only the first sdk.dir line is examined; the file is rewritten only if that path differs
        // from the configured SDK path.
        string localPropsFile = Path.Combine(androidProjectDir, "local.properties");
        if (File.Exists(localPropsFile))
        {
            Regex sdkRegEx = new Regex(@"sdk.dir[ \t]*=[ \t]*([^ \t].*)$");
            string[] lines = File.ReadAllLines(localPropsFile);
            for (int i = 0; i < lines.Length; i++)
            {
                Match m = sdkRegEx.Match(lines[i]);
                if (m.Success)
                {
                    // Escaped backslashes are undone before the comparison, so "sdk.dir =
                    // D:\\Android\\sdk" yields "D:\Android\sdk". The rewrite below escapes them
                    // again.
                    string detectedPath = m.Groups[1].Value.Trim().Replace(@"\\", @"\");
                    try
                    {
                        // Both paths are made full before the ordinal comparison, so an invalid
                        // path throws and the line is left as is.
                        if (StringComparer.InvariantCulture.Compare(System.IO.Path.GetFullPath(detectedPath), System.IO.Path.GetFullPath(AppHost.ActionRunner.Settings.Android.Tools.SDKPath)) != 0)
                        {
                            lines[i] = @"sdk.dir=" + AppHost.ActionRunner.Settings.Android.Tools.SDKPath.Replace(@"\", @"\\");
                            File.WriteAllLines(localPropsFile, lines);
                        }
                    }
                    catch
                    {
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Writes the target API level to default.properties. Optionally it also marks jni\android.mk
    /// with an auto-update comment and writes the chosen ABI into jni\application.mk, but only when
    /// archAbi is not null.
    /// </summary>
    void ApplyJNIOnlySettings(string androidProjectDir, AndroidPlatformInfo platform, bool androidMKFile, string archAbi)
    {
        ProjectProperties.WriteTargetApiLevel(Path.Combine(androidProjectDir, "default.properties"), platform.SDKVersion);
        if (androidMKFile)
            MakefileEditor.InsertAutoUpdateComment(Path.Combine(androidProjectDir, @"jni\android.mk"));
        if (archAbi != null)
            MakefileEditor.WriteAppAbi(Path.Combine(androidProjectDir, @"jni\application.mk"), archAbi);
    }

    /// <summary>
    /// Copies or generates the project sources for the chosen mode and registers them. It returns
    /// the directory that holds the Android project, which is the imported directory only for JNI
    /// imports without copying.
    /// </summary>
    string PrepareProjectFiles(WizardSelections selections, IProjectEditContext projectEditContext, string projectDirectory, string projectName)
    {
        string sourceDirectory = projectDirectory;
        switch (selections.ModePage.Mode)
        {
            case ProjectMode.FromSample:
                {
                    string sampleDirectory = selections.ProjectPage.SelectedManifest.projectDirectory;
                    Cleaner.CopyDirectoryTree(sampleDirectory, projectDirectory, null);
                    ApplyCommonAndroidSettings(projectEditContext, projectDirectory);
                    ApplyJNIOnlySettings(projectDirectory, selections.PlatformPage.Platform, selections.PlatformPage.UpdateAndroidMk, selections.PlatformPage.AppAbi);
                    break;
                }
            case ProjectMode.JNIOnly:
                {
                    string importedDirectory = selections.ProjectPage.SelectedManifest.projectDirectory;
                    if (selections.ProjectPage.CopySourcesChecked)
                    {
                        Cleaner.CopyDirectoryTree(importedDirectory, projectDirectory, null);
                        ApplyCommonAndroidSettings(projectEditContext, projectDirectory, selections.ProjectPage.SubProjectDir);
                        // For CMake projects the ndk-build property and makefile edits are
                        // skipped.
                        if (!selections.ProjectPage.UsesCMake)
                            ApplyJNIOnlySettings(projectDirectory, selections.PlatformPage.Platform, selections.PlatformPage.UpdateAndroidMk, selections.PlatformPage.AppAbi);
                    }
                    else
                    {
                        ApplyCommonAndroidSettings(projectEditContext, importedDirectory, selections.ProjectPage.SubProjectDir);
                        if (!selections.ProjectPage.UsesCMake)
                            ApplyJNIOnlySettings(importedDirectory, selections.PlatformPage.Platform, selections.PlatformPage.UpdateAndroidMk, selections.PlatformPage.AppAbi);
                        // Without copying, the project works on the original files in place, so
                        // that directory is returned.
                        sourceDirectory = importedDirectory;
                    }
                    // Extra source files chosen on the page are added with paths relative to the
                    // project file's folder.
                    string projectDir = Path.GetDirectoryName(projectEditContext.FullProjectPath);
                    List<string> additionalSourceFiles = selections.ProjectPage.SourceFilesToImport;
                    if (additionalSourceFiles != null)
                    {
                        foreach (string file in additionalSourceFiles)
                        {
                            projectEditContext.CategorizedFolders.Sources.AddFile(NativePath.GetRelativePath2(projectDir, file, false), null, false);
                        }
                    }
                    break;
                }
            case ProjectMode.NewProject:
            case ProjectMode.NewLibrary:
            case ProjectMode.TestProject:
                {
                    string templateName;
                    // The template is chosen by the page's SourceKind, not the mode; a kind with
                    // no case throws InvalidOperationException.
                    switch (selections.ProjectPage.SourceKind)
                    {
                        case ProjectMode.NewProject:
                            if (!selections.ProjectPage.useSdkManifest)
                                templateName = AndroidTemplatePaths.GradleTemplate;
                            else
                                templateName = AndroidTemplatePaths.DefaultTemplate;
                            break;
                        case ProjectMode.NewLibrary:
                            templateName = AndroidTemplatePaths.LibraryTemplate;
                            break;
                        case ProjectMode.TestProject:
                            templateName = AndroidTemplatePaths.TestAppTemplate;
                            break;
                        default:
                            throw new InvalidOperationException();
                    }
                    // The project page's replacement values have the platform page's variables
                    // expanded in them before the template is filled in.
                    AndroidTemplatePaths template = new AndroidTemplatePaths(selections.PlatformPage.ExpandVariables(selections.ProjectPage.BuildTemplateReplacements()));
                    template.TestPlatform = selections.ModePage.TestPlatform;
                    template.ExpandTemplate(projectDirectory, templateName, null);
                    ApplyCommonAndroidSettings(projectEditContext, projectDirectory);
                    // Test projects get the test framework's sample files after the common Android
                    // settings are applied.
                    if (selections.ProjectPage.SourceKind == ProjectMode.TestProject)
                    {
                        ProcessSampleFiles(selections, projectDirectory, projectName, projectEditContext);
                    }
                    ApplyJNIOnlySettings(projectDirectory, selections.PlatformPage.Platform, selections.PlatformPage.UpdateAndroidMk, selections.PlatformPage.AppAbi);
                    break;
                }
            case ProjectMode.WindowsPort:
                {
                    CreateFrameworkPortProject(projectDirectory, selections.ProjectPage.SelectedFramework, selections.ProjectPage.SelectedTemplate, selections.ProjectPage.BuildTemplateReplacements());
                    ApplyCommonAndroidSettings(projectEditContext, projectDirectory);
                    // A null ABI leaves application.mk alone for framework ports.
                    ApplyJNIOnlySettings(projectDirectory, selections.PlatformPage.Platform, selections.PlatformPage.UpdateAndroidMk, null);
                    break;
                }
            case ProjectMode.Executable:
            case ProjectMode.TestExecutable:
                {
                    // Executable templates are expanded with only the project name as a variable.
                    // The ABI is written directly, and no API level is written.
                    string templateName = selections.ModePage.Mode == ProjectMode.Executable ? AndroidTemplatePaths.ExecutableTemplate : AndroidTemplatePaths.TestExeTemplate;
                    AndroidTemplatePaths template = new AndroidTemplatePaths(new Dictionary<string, string> { { "PROJECTNAME", projectName } });
                    template.TestPlatform = selections.ModePage.TestPlatform;
                    template.ExpandTemplate(projectDirectory, templateName, null);
                    ApplyCommonAndroidSettings(projectEditContext, projectDirectory);
                    if (selections.PlatformPage.AppAbi != null)
                        MakefileEditor.WriteAppAbi(Path.Combine(projectDirectory, @"jni\application.mk"), selections.PlatformPage.AppAbi);
                    if (selections.ModePage.Mode == ProjectMode.TestExecutable)
                    {
                        ProcessSampleFiles(selections, projectDirectory, projectName, projectEditContext);
                    }
                    break;
                }
        }
        return sourceDirectory;
    }

    /// <summary>
    /// Adds the test platform's first sample and its extra source and header files to the project.
    /// It does nothing when there is no platform or the platform lists no samples.
    /// </summary>
    void ProcessSampleFiles(WizardSelections selections, string projectDirectory, string projectName, IProjectEditContext projectEditContext)
    {
        TestPlatform testPlatform = selections.ModePage.TestPlatform;
        if (testPlatform?.Samples?.Length > 0)
        {
            Dictionary<string, string> variables = AppHost.GetVariables(AppHost.VariableScope.SampleSources);
            TestFrameworkSample sample0 = testPlatform.Samples[0];
            if (sample0.Files != null)
            {
                foreach (string s in sample0.Files)
                {
                    string ssourceName = VariableHelper.ExpandVariables(s, variables, null);
                    // The file goes into jni, with the project name substituted into its file
                    // name. For project "Demo", "$$PROJECTNAME$$Tests.cpp" becomes
                    // "jni\DemoTests.cpp"; an existing file is overwritten.
                    string outputFile = @"jni\" + Path.GetFileName(ssourceName).Replace(@"$$PROJECTNAME$$", projectName);
                    string osourceName = Path.Combine(projectDirectory, outputFile);
                    File.Copy(ssourceName, osourceName, true);
                    projectEditContext.CategorizedFolders.Sources.AddFile(outputFile, null, false);
                }
            }
            variables = AppHost.GetVariables(AppHost.VariableScope.ProjectFiles);
            // The platform's extra files are filtered by the chosen test framework's file
            // conditions, if any.
            ProjectValidator.AddTemplateFiles(projectEditContext.CategorizedFolders.Sources, variables, testPlatform.AdditionalSourceFiles, projectDirectory, selections.ModePage.TestFramework?.FileConditions, null);
            ProjectValidator.AddTemplateFiles(projectEditContext.CategorizedFolders.Headers, variables, testPlatform.AdditionalHeaderFiles, projectDirectory, selections.ModePage.TestFramework?.FileConditions, null);
        }
    }

    /// <summary>
    /// Copies the template root, found relative to the framework's XML file, into the project, then
    /// runs the template's setup actions in order.
    /// </summary>
    void CreateFrameworkPortProject(string projectDirectory, AndroidFramework framework, AdvancedProjectTemplate template, Dictionary<string, string> variables)
    {
        string templateRoot = Path.Combine(Path.GetDirectoryName(framework.XMLFilePath), template.ProjectRoot);
        Cleaner.CopyDirectoryTree(templateRoot, projectDirectory, null);
        if (template.AdditionalSetupActions != null)
        {
            foreach (AdvancedProjectTemplate.SetupAction action in template.AdditionalSetupActions)
            {
                action.Execute(projectDirectory, templateRoot);
            }
        }
        try
        {
            // Makes the manifest debuggable and saves it only if the flag changed. A missing or
            // unreadable manifest is ignored.
            AndroidManifestFile manifest = new AndroidManifestFile(Path.Combine(projectDirectory, "AndroidManifest.xml"), false);
            if (!manifest.IsDebuggable)
            {
                manifest.IsDebuggable = true;
                manifest.Save();
            }
        }
        catch { }
    }

    /// <summary>
    /// Turns a configuration into a makefile configuration with Android project, build and debug
    /// settings. Include settings are applied through ProjectConfiguration; errors there are
    /// reported, and the configuration is still finished and returned.
    /// </summary>
    IMakeConfiguration CreateMakeConfiguration(WizardSelections selections, BuildTarget3 buildTarget, IVCConfiguration configuration, IProjectEditContext projectEditContext, bool debug, string projectDirectory, string projectName, string flavorOverride = null)
    {
        VisualGDBProjectSettings2 settings = new VisualGDBProjectSettings2();
        settings.Project = new AndroidProjectSubsystemSettings();
        settings.Project.CustomSourceDirectories.PathStyle = GDBPathStyle.MinGWWindowsSlash;

        if (selections.ModePage.Mode == ProjectMode.JNIOnly && !selections.ProjectPage.CopySourcesChecked)
        {
            // The Android path is stored relative to $(ProjectDir) when one can be formed; a
            // rooted result means it could not, so the absolute path is kept.
            string android = NativePath.GetRelativePath2(projectDirectory, selections.ProjectPage.SelectedManifest.projectDirectory, false);
            if (Path.IsPathRooted(android))
                ((AndroidProjectSubsystemSettings)settings.Project).AndroidProjectPath = selections.ProjectPage.SelectedManifest.projectDirectory;
            else
                ((AndroidProjectSubsystemSettings)settings.Project).AndroidProjectPath = @"$(ProjectDir)\" + android;
        }

        // Only native-only builds skip the Java side: always for libraries, by page choice for JNI
        // imports, and never for the other modes.
        bool buildNative = false;
        if (selections.ModePage.Mode == ProjectMode.NewLibrary)
            buildNative = true;
        else if (selections.ModePage.Mode == ProjectMode.JNIOnly)
            buildNative = selections.ProjectPage.IsNativeOnly;
        string gradleProjectDir = selections.ProjectPage.SubProjectDir;

        // JNI imports with a Gradle subproject build through Gradle. All other cases use the
        // ndk-build settings with platform, arguments and clean directories.
        if (selections.ModePage.Mode == ProjectMode.JNIOnly && !string.IsNullOrEmpty(gradleProjectDir))
        {
            settings.Build = new AndroidGradleBuildSubsystemSettings() { IsDebugConfiguration = debug, AppSubdirectory = gradleProjectDir, GradleFlavorOverride = flavorOverride };
        }
        else
        {
            AndroidBuildSubsystemSettings buildsettings = new AndroidBuildSubsystemSettings { IsDebugConfiguration = debug, AdditionalDirectoriesToDeleteOnClean = selections.PlatformPage.DirectoriesToDeleteOnClean, AndroidPlatform = selections.PlatformPage.Platform.NDKDirectoryName, AdditionalBuildArguments = selections.ProjectPage.NdkBuildArguments, JNIOnlyBuild = buildNative };
            settings.Build = buildsettings;
            if (selections.ModePage.Mode == ProjectMode.WindowsPort)
            {
                buildsettings.ReferencedFrameworks = new AndroidFrameworkReference[] { new AndroidFrameworkReference { FrameworkID = selections.ProjectPage.SelectedFramework.UniqueID } };
            }
        }

        settings.Debug = new AndroidDebugSubsystemSettings
        {
            LaunchGDBSettings = new GDBLaunchParametersAndroid(),
            UseLLDB = selections.PlatformPage.UseLLDB
        };
        (settings.Debug as AndroidDebugSubsystemSettings).AdditionalGDBSettings.ExitAction = GDBController.ExitAction.KillApp;
        // The configuration name must be set before the settings file is written, which
        // ApplyCommonSettings does.
        settings.ConfigurationName = configuration.Name;
        
        IMakeConfiguration targetConfiguration = configuration.ConvertToMakefileConfiguration();
        ProjectWizardBase2.ApplyCommonSettings(targetConfiguration, settings, projectDirectory, projectName);
        
        try
        {
            // Without a test platform, the include settings come straight from this configuration.
            // With a test platform, a nested configuration first writes the test framework choice
            // and saves the settings. An exception in the test path skips the fallback below,
            // because it is caught outside.
            using (ProjectConfiguration projectConfiguration = new ProjectConfiguration(settings, null, DebugInfoBuilder.GetPropertyEditingInfo(buildTarget, false), false, null, ContextFlags.Default, null))
            {
                IConfigurationContext configurationContext = new IConfigurationContext();
                bool completed = false;
                
                TestPlatform testPlatform = selections.ModePage.TestPlatform;
                List<string> files;
                if (testPlatform != null)
                {
                    // The build state is recreated so the test framework ID and its default
                    // property values can be stored when the state is a CustomBuildSettings.
                    projectConfiguration.Settings.First = projectConfiguration.BuildSubsystem.CreateState();
                    CustomBuildSettings testFrameworkSettings = projectConfiguration.Settings.First as CustomBuildSettings;
                    if (testFrameworkSettings != null)
                        testFrameworkSettings.BuildInfo = new ProjectBuildInfo() { TestFrameworkID = selections.ModePage.TestFramework.ID, TestFrameworkProperties = testPlatform.ConfigurableProperties?.GetDefaultPropertyValues() };
                    using (ProjectConfiguration testConfiguration = new ProjectConfiguration(projectConfiguration.ProjectSettings, projectConfiguration, DebugInfoBuilder.GetPropertyEditingInfo(buildTarget, false), false, null, ContextFlags.Default, null))
                    {
                        testConfiguration.ApplyProjectEdit(buildTarget, projectEditContext, null);
                        testConfiguration.ProjectSettings.SaveOrThrow();
                        testConfiguration.ApplyIncludeSettings(configurationContext, out files);
                        configurationContext.ApplyTo(buildTarget, targetConfiguration);
                        completed = true;
                    }
                }

                if (!completed)
                {
                    projectConfiguration.ApplyIncludeSettings(configurationContext, out files);
                    configurationContext.ApplyTo(buildTarget, targetConfiguration);
                }
            }
        }
        catch (Exception ex) { Dialogs2.ReportException(ex); }
        
        targetConfiguration.DisableDefaultIncludeDirs();
        // The main executable is the saved settings file's name under $(ProjectDir), which becomes
        // known only after ApplyCommonSettings has saved it.
        targetConfiguration.MainExecutable = @"$(ProjectDir)" + Path.GetFileName(settings.SavedFileName);

        return targetConfiguration;
    }
}
