/// <summary>
/// Runs an Android project's build and clean as a chain of steps that each return bool; the first
/// false ends the chain. Build runs the optional pre-build command, PrepareManifest,
/// BuildNativeCode and the post-NDK command. It then builds the Java side with Ant, signs and
/// aligns release output, and runs the post-build command; JNI-only and stand-alone projects stop
/// after the native part. Missing Ant files are generated with "android update project", and clean
/// can delete them along with user-listed directories. CreateMakeFileUpdater writes framework Java
/// reference paths into project.properties.
/// </summary>
internal class AndroidBuildSubsystem : NdkBuildSubsystemBase, IBuildSubsystemSupport, System.IDisposable
{
    /// <summary>
    /// Per-configuration settings read by every step: the debug flag, custom actions, keystore
    /// path, extra Ant arguments and clean options.
    /// </summary>
    private VisualGDB.Backend.Subsystems.Build.AndroidBuildSubsystemSettings mSettings;
    /// <summary>
    /// Build context that supplies the native targets, the frameworks and stand-alone detection;
    /// the constructor also passes its native build settings to the base class.
    /// </summary>
    private readonly AndroidBuildContext GradleProject;
    /// <summary>
    /// Project directory. It is Ant's working directory, the place where build.xml and
    /// local.properties are expected, the root of the bin APK paths and the base for relative clean
    /// directories.
    /// </summary>
    private readonly string ANTDirectory;
    /// <summary>
    /// The base class receives native build settings resolved for the project's build environment
    /// before the fields here are set.
    /// </summary>
    public AndroidBuildSubsystem(PathSegments a_project, VisualGDB.Backend.Subsystems.Build.AndroidBuildSubsystemSettings settings, AndroidBuildContext a_build) : base(a_project, settings, a_build.GetNativeBuildSettings(a_project.BuildEnv))
    {
        this.mSettings = settings;
        this.ANTDirectory = a_project.ProjectDirectory;
        this.GradleProject = a_build;
    }
    /// <summary>
    /// Returns true only if every step that applies succeeds. An edition without Android support
    /// gets an error dialog and an exception instead of a false result.
    /// </summary>
    public bool Build(bool a_synchronous, System.Threading.EventWaitHandle baseTaskBeingBuilt)
    {
        if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
        {
            Dialogs2.ShowError("Your edition of VisualGDB does not support Android projects.");
            throw new System.NotSupportedException();
        }
        // Stand-alone detection is done once and reused, both to skip the manifest step and to end
        // the build early.
        bool bIsStandalone = this.GradleProject.FindStandaloneApplication(Project) != null;
        if (this.mSettings.CustomActions.PreBuildAction != null && !Project.RunCommandAndWait(this.mSettings.CustomActions.PreBuildAction, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true))
        {
            return false;
        }
        // The manifest is prepared before native code is built, and only when a Java build will
        // follow.
        if (!this.mSettings.JNIOnlyBuild && !bIsStandalone)
        {
            this.PrepareManifest(this.mSettings.IsDebugConfiguration);
        }
        if (!this.BuildNativeCode(false, this.mSettings.IsDebugConfiguration, this.GradleProject.NativeTargets))
        {
            return false;
        }
        if (this.mSettings.CustomActions.PostNDKAction != null && !Project.RunCommandAndWait(this.mSettings.CustomActions.PostNDKAction, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true))
        {
            return false;
        }
        // JNI-only and stand-alone builds return here, so the post-build command runs only for
        // full Java builds.
        if (this.mSettings.JNIOnlyBuild)
        {
            return true;
        }
        if (bIsStandalone)
        {
            Project.ReportLine("Stand-alone application project detected. Skipping Java build.", ZalmeZa.Building.OutputLineType.Info);
            return true;
        }
        // Ant cannot run without build.xml and local.properties, so these are generated first if
        // either is absent.
        if (!EnsureAntBuildFiles(this.ANTDirectory, Project))
        {
            return false;
        }
        // Framework reference directories are checked only if they already contain build.xml,
        // which in practice fills in a missing local.properties; directories without build.xml are
        // left alone.
        if (this.GradleProject.Frameworks != null)
        {
            foreach (VisualGDB.Android.Frameworks.AndroidFramework framework in this.GradleProject.Frameworks)
            {
                if (framework.JavaModuleDirectories != null)
                {
                    foreach (string moduleDirectory in framework.AbsoluteJavaReferenceDirectories)
                    {
                        if (System.IO.File.Exists(System.IO.Path.Combine(moduleDirectory, "build.xml")))
                        {
                            if (!EnsureAntBuildFiles(moduleDirectory, Project))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
        }
        // The Ant target comes from the configuration: "debug" for debug builds, "release"
        // otherwise.
        if (!this.RunAntTarget(this.mSettings.IsDebugConfiguration ? "debug" : "release"))
        {
            return false;
        }
        // Signing must come before aligning, because jarsigner signs the unsigned APK in place and
        // zipalign then reads that same file.
        if (!this.mSettings.IsDebugConfiguration)
        {
            if (!string.IsNullOrEmpty(this.mSettings.KeystorePath))
            {
                if (!this.SignApp())
                {
                    return false;
                }
                if (!this.AlignApp())
                {
                    return false;
                }
            }
            else
            {
                // A release build without a keystore still succeeds; only a warning is reported.
                Project.ReportLine("Skipping signing and aligning the app as a keystore is not specified. This should be done manually before deploying the app.", ZalmeZa.Building.OutputLineType.Warning);
            }
        }
        if (this.mSettings.CustomActions.PostBuildAction != null && !Project.RunCommandAndWait(this.mSettings.CustomActions.PostBuildAction, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true))
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Mirrors Build in reverse. Native output is cleaned first, even for stand-alone projects, and
    /// stand-alone projects then return before the extra directory deletion and the post-clean
    /// command.
    /// </summary>
    public bool Clean(System.Threading.EventWaitHandle baseTaskBeingBuilt)
    {
        if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
        {
            Dialogs2.ShowError("Your edition of VisualGDB does not support Android projects.");
            throw new System.NotSupportedException();
        }
        Project.ClearOutput();
        if (!this.BuildNativeCode(true, this.mSettings.IsDebugConfiguration, this.GradleProject.NativeTargets))
        {
            return false;
        }
        if (this.GradleProject.FindStandaloneApplication(Project) != null)
        {
            Project.ReportLine("Stand-alone application project detected. Skipping Java clean tasks.", ZalmeZa.Building.OutputLineType.Info);
            return true;
        }
        if (!this.mSettings.JNIOnlyBuild)
        {
            // The Ant clean target has to run before DeleteAntFiles, because Ant needs build.xml
            // to run.
            if (!this.RunAntTarget("clean"))
            {
                return false;
            }
        }
        if (!this.DeleteAdditionalDirectories())
        {
            return false;
        }
        if (!this.mSettings.JNIOnlyBuild)
        {
            if (!this.DeleteAntFiles())
            {
                return false;
            }
        }
        if (this.mSettings.CustomActions.PostCleanAction != null && !Project.RunCommandAndWait(this.mSettings.CustomActions.PostCleanAction, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true))
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Returns true at once if both files exist. Otherwise it runs "android update project" and
    /// checks for both files again. If that fails, it retries once with an explicit --target and
    /// returns that run's result without checking for the files. The target is the lowest installed
    /// platform at or above the manifest's minimum SDK. Example: installed android-10, android-19
    /// and android-21 with a minimum of 14 gives android-19.
    /// </summary>
    private static bool EnsureAntBuildFiles(string aDir, PathSegments a_project)
    {
        string buildXml = System.IO.Path.Combine(aDir, "build.xml");
        string ANTLocalSettings = System.IO.Path.Combine(aDir, "local.properties");
        if (System.IO.File.Exists(buildXml) && System.IO.File.Exists(ANTLocalSettings))
        {
            return true;
        }
        a_project.ReportLine("build.xml/local.properties not found in " + aDir + ". Running \"android update project\" to generate it...", ZalmeZa.Building.OutputLineType.Info);
        ZalmeZa.Commands.CommandLineAction updateAction = new ZalmeZa.Commands.CommandLineAction();
        updateAction.Environment = new ZalmeZa.Commands.ModifiedEnvirionment();
        updateAction.Environment.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("JAVA_HOME", AppHost.ActionRunner.Settings.Android.Tools.JDKPath));
        updateAction.Command = SdkTools.AndroidBatPath;
        updateAction.Arguments = string.Format("update project --path \"{0}\"", aDir);
        // A missing android tool is only reported; the command is still attempted, and its failure
        // leads to the fallback below.
        if (!System.IO.File.Exists(updateAction.Command))
        {
            a_project.ReportLine("Cannot find " + updateAction.Command, ZalmeZa.Building.OutputLineType.Info);
        }
        if (a_project.RunCommandAndWait(updateAction, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true) && System.IO.File.Exists(buildXml) && System.IO.File.Exists(ANTLocalSettings))
        {
            return true;
        }
        string a_project_path = System.IO.Path.Combine(aDir, "AndroidManifest.xml");
        // Without AndroidManifest.xml there is no minimum SDK to choose a target from, so the
        // fallback is abandoned.
        if (!System.IO.File.Exists(a_project_path))
        {
            return false;
        }
        ManifestActivityReader info = new ManifestActivityReader(a_project_path, true);
        int nMinApiLevel = info.MinSdkVersion;
        System.Collections.Generic.List<int> availablePlatforms = new System.Collections.Generic.List<int>();
        // Any error while listing the SDK platforms is swallowed, which leaves the list empty and
        // selects the default target below.
        try
        {
            foreach (string diraz in System.IO.Directory.GetDirectories(AppHost.ActionRunner.Settings.Android.Tools.SDKPath + "\\platforms"))
            {
                // The name is lowercased before matching. Folders whose suffix is not an integer
                // fail TryParse and are skipped.
                string dirName = System.IO.Path.GetFileName(diraz).ToLower();
                if (dirName.StartsWith("android-"))
                {
                    int n;
                    if (int.TryParse(dirName.Substring("android-".Length), out n))
                    {
                        if (n >= nMinApiLevel)
                        {
                            availablePlatforms.Add(n);
                        }
                    }
                }
            }
        }
        catch
        {
        }
        availablePlatforms.Sort();
        // Used when no installed platform qualifies.
        string apiLevel = "android-8";
        if (availablePlatforms.Count > 0)
        {
            apiLevel = "android-" + availablePlatforms[0];
        }
        // Reported as an error even when the retry itself succeeds, prompting the user to rebuild.
        a_project.ReportLine("Default build failed. Trying to force target to " + apiLevel + " . Please rebuild the project.", ZalmeZa.Building.OutputLineType.Error);
        // The target is appended to the existing update arguments, so the retry is the same
        // command plus --target.
        updateAction.AppendArguments("--target " + apiLevel);
        return a_project.RunCommandAndWait(updateAction, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true);
    }
    /// <summary>
    /// Runs one Ant target in the project directory, with JAVA_HOME, ANT_HOME and ANDROID_SDK_ROOT
    /// taken from the configured Android tool paths. Extra arguments are appended after the target
    /// with build-environment variables expanded. A missing Ant executable is reported, but the
    /// command still runs and its result decides success.
    /// </summary>
    private bool RunAntTarget(string a_action)
    {
        ZalmeZa.Commands.CommandLineAction antAction = new ZalmeZa.Commands.CommandLineAction();
        antAction.Environment = new ZalmeZa.Commands.ModifiedEnvirionment();
        antAction.Environment.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("JAVA_HOME", AppHost.ActionRunner.Settings.Android.Tools.JDKPath));
        antAction.Environment.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("ANT_HOME", AppHost.ActionRunner.Settings.Android.Tools.ANTPath));
        antAction.Environment.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("ANDROID_SDK_ROOT", AppHost.ActionRunner.Settings.Android.Tools.SDKPath));
        antAction.Command = AntTools.AntPath;
        antAction.WorkingDirectory = this.ANTDirectory;
        antAction.Arguments = a_action;
        if (!string.IsNullOrEmpty(this.mSettings.AdditionalANTArguments))
        {
            antAction.AppendArguments(Project.BuildEnv.ExpandVariables(this.mSettings.AdditionalANTArguments));
        }
        if (!System.IO.File.Exists(antAction.Command))
        {
            Project.ReportLine("Cannot find " + antAction.Command, ZalmeZa.Building.OutputLineType.Error);
        }
        return Project.RunCommandAndWait(antAction, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true);
    }
    /// <summary>
    /// Deletes a semicolon-separated list of directories recursively, after variable expansion, and
    /// always returns true. Example: "obj;libs;;..\out" deletes obj and libs under the project
    /// directory and skips the empty and ".." entries. Each entry is combined with the project
    /// directory, so per Path.Combine a rooted entry is used as given. A failed delete is ignored
    /// and the next entry is tried.
    /// </summary>
    private bool DeleteAdditionalDirectories()
    {
        if (string.IsNullOrEmpty(this.mSettings.AdditionalDirectoriesToDeleteOnClean))
        {
            return true;
        }
        foreach (string filePath in Project.BuildEnv.ExpandVariables(this.mSettings.AdditionalDirectoriesToDeleteOnClean).Split(new char[]
        {
            ';'
        }))
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || filePath.Contains(".."))
                {
                    continue;
                }
                string fullPath = System.IO.Path.Combine(this.ANTDirectory, filePath);
                Project.ReportLine("Deleting " + fullPath + " and all its contents.", ZalmeZa.Building.OutputLineType.Info);
                System.IO.Directory.Delete(fullPath, true);
            }
            catch
            {
            }
        }
        return true;
    }
    /// <summary>
    /// Runs only when DeleteANTFilesOnClean is set. Both generated Ant files are deleted with
    /// errors ignored, and the method always returns true, so the next build regenerates them
    /// through EnsureAntBuildFiles.
    /// </summary>
    private bool DeleteAntFiles()
    {
        if (!this.mSettings.DeleteANTFilesOnClean)
        {
            return true;
        }
        foreach (string fileName in new string[]
        {
            "build.xml",
            "local.properties"
        })
        {
            string filePath = System.IO.Path.Combine(this.ANTDirectory, fileName);
            Project.ReportLine("Deleting " + filePath, ZalmeZa.Building.OutputLineType.Info);
            try
            {
                System.IO.File.Delete(filePath);
            }
            catch
            {
            }
        }
        return true;
    }
    /// <summary>
    /// Builds bin\&lt;name&gt;&lt;suffix&gt; under the project directory. The name is the name
    /// attribute of build.xml's root project element; if build.xml is missing or reading it throws,
    /// including when the attribute is absent, the result of Path.GetDirectoryName on the project
    /// directory is used instead. Example: name "MyApp" with ReleaseUnsigned gives
    /// ...\bin\MyApp-release-unsigned.apk.
    /// </summary>
    private string GetApkPath(ApkKind a_buildType)
    {
        string projectName = System.IO.Path.Combine(this.ANTDirectory, "bin");
        string buildXml = System.IO.Path.Combine(this.ANTDirectory, "build.xml");
        try
        {
            if (System.IO.File.Exists(buildXml))
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(buildXml);
                System.Xml.XmlNode nameAttribute = doc.SelectSingleNode("project/@name");
                projectName = System.IO.Path.Combine(projectName, nameAttribute.Value);
            }
            else
            {
                projectName = System.IO.Path.Combine(projectName, System.IO.Path.GetDirectoryName(this.ANTDirectory));
            }
        }
        catch
        {
            projectName = System.IO.Path.Combine(projectName, System.IO.Path.GetDirectoryName(this.ANTDirectory));
        }
        switch (a_buildType)
        {
        case ApkKind.DebugUnaligned:
            return projectName + "-debug-unaligned.apk";
        case ApkKind.Release:
            return projectName + "-release.apk";
        case ApkKind.ReleaseUnsigned:
            return projectName + "-release-unsigned.apk";
        case ApkKind.Debug:
        // Debug and any unlisted value both map to the "-debug.apk" suffix.
        default:
            return projectName + "-debug.apk";
        }
    }
    /// <summary>
    /// Wraps a value in double quotes for a Windows command line. A null value becomes an empty
    /// quoted string. Each quote is escaped and the backslashes before it are doubled; trailing
    /// backslashes are doubled so they do not escape the closing quote. Example: a\"b becomes
    /// "a\\\"b", and x\ becomes "x\\".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        string escaped = System.Text.RegularExpressions.Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
        escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }
    /// <summary>
    /// Returns false on any missing prerequisite or if the user cancels. It asks the user for the
    /// alias and passwords, uses keytool's verbose listing to choose RSA or DSA, then signs the
    /// release-unsigned APK in bin with jarsigner.
    /// </summary>
    private bool SignApp()
    {
        if (string.IsNullOrEmpty(this.mSettings.KeystorePath))
        {
            return true;
        }
        string keystorePath = Project.BuildEnv.ExpandVariables(this.mSettings.KeystorePath);
        Project.ReportLine("Signing app with keystore at " + keystorePath + ".", ZalmeZa.Building.OutputLineType.Info);
        if (!System.IO.File.Exists(keystorePath))
        {
            Project.ReportLine("Keystore not found at " + keystorePath + ".", ZalmeZa.Building.OutputLineType.Error);
            return false;
        }
        if (!AndroidToolchainDetector.Instance.HasJdk)
        {
            Project.ReportLine("JDK location at " + AppHost.ActionRunner.Settings.Android.Tools.JDKPath + " is not valid! Cannot sign app!", ZalmeZa.Building.OutputLineType.Error);
            return false;
        }
        string jarSignerPath = JdkTools.JarsignerPath;
        if (!System.IO.File.Exists(jarSignerPath))
        {
            Project.ReportLine("Jarsigner tool not found at " + jarSignerPath + "!", ZalmeZa.Building.OutputLineType.Error);
            return false;
        }
        string keyToolPath = JdkTools.KeytoolPath;
        if (!System.IO.File.Exists(keyToolPath))
        {
            Project.ReportLine("Keytool not found at " + keyToolPath + "!", ZalmeZa.Building.OutputLineType.Error);
            return false;
        }
        // Credentials come from a modal form on each signing run and are only passed on the
        // command lines below.
        KeystorePasswordForm passwordForm = new KeystorePasswordForm();
        if (passwordForm.ShowModal() != System.Windows.Forms.DialogResult.OK)
        {
            Project.ReportLine("Cancelled signing the app!", ZalmeZa.Building.OutputLineType.Error);
            return false;
        }
        // Default used when keytool fails, produces no output or reports an algorithm that is
        // neither RSA nor DSA.
        string sStandardAlgorithmName = "SHA1withRSA";
        string keyToolCommand = string.Format("-list -alias {0} -keystore \"{1}\" -storepass {2} -v", QuoteArgument(passwordForm.KeyAlias), keystorePath, QuoteArgument(passwordForm.StorePassword));
        ProcessRunner2 keyToolExecuter = new ProcessRunner2(keyToolPath, keyToolCommand, System.IO.Path.GetDirectoryName(keyToolPath), null, null, false);
        System.Collections.Generic.List<string> keyToolOutput = keyToolExecuter.ReadOutputLines(false, false);
        if (keyToolExecuter.ExitCode == 0 && keyToolOutput != null)
        {
            foreach (string line in keyToolOutput)
            {
                // Only the first line naming a signature algorithm is considered; every branch
                // breaks out of the loop.
                if (line.Contains("Signature algorithm name"))
                {
                    if (line.Contains("withRSA"))
                    {
                        sStandardAlgorithmName = "SHA1withRSA";
                        break;
                    }
                    else if (line.Contains("withDSA"))
                    {
                        sStandardAlgorithmName = "SHA1withDSA";
                        break;
                    }
                    else
                    {
                        Project.ReportLine("Cannot determine signature algorithm type for the key! Defaulting to " + sStandardAlgorithmName + ".", ZalmeZa.Building.OutputLineType.Warning);
                        break;
                    }
                }
            }
        }
        else
        {
            Project.ReportLine("Cannot determine signature algorithm type for the key! Defaulting to " + sStandardAlgorithmName + ".", ZalmeZa.Building.OutputLineType.Warning);
        }
        ZalmeZa.Commands.CommandLineAction signer = new ZalmeZa.Commands.CommandLineAction();
        signer.Command = jarSignerPath;
        signer.WorkingDirectory = System.IO.Path.Combine(this.ANTDirectory, "bin");
        // There is no -signedjar option, so jarsigner overwrites the unsigned APK with the signed
        // one. Format index 5 puts the algorithm first on the command line.
        signer.Arguments = string.Format("-sigalg {5} -digestalg SHA1 -keystore \"{0}\" {1} {2} -storepass {3} -keypass {4}", keystorePath, QuoteArgument(this.GetApkPath(ApkKind.ReleaseUnsigned)), QuoteArgument(passwordForm.KeyAlias), QuoteArgument(passwordForm.StorePassword), QuoteArgument(passwordForm.KeyPassword), sStandardAlgorithmName);
        if (Diagnostics4.VerboseLogging)
        {
            signer.AppendArguments("-verbose");
        }
        // A failed jarsigner run (such as a wrong password or alias) fails the signing.
        return Project.RunCommandAndWait(signer, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true);
    }
    /// <summary>
    /// Runs zipalign with -f (overwrite) and 4-byte alignment. It reads the APK that SignApp signed
    /// in place and writes the final "-release.apk"; -v is added only when verbose logging is on.
    /// </summary>
    private bool AlignApp()
    {
        Project.ReportLine("Aligning app with zipalign.", ZalmeZa.Building.OutputLineType.Info);
        if (!AndroidToolchainDetector.Instance.HasSdk)
        {
            Project.ReportLine("SDK location at " + AppHost.ActionRunner.Settings.Android.Tools.SDKPath + " is not valid! Cannot align app!", ZalmeZa.Building.OutputLineType.Error);
            return false;
        }
        string exePath = SdkTools.ZipalignPath;
        // A null tool path and a missing file are both reported, with the literal text "NULL" in
        // the null case.
        if (exePath == null || !System.IO.File.Exists(exePath))
        {
            Project.ReportLine("Zipalign tool not found at " + ((exePath == null) ? "NULL" : exePath) + "!", ZalmeZa.Building.OutputLineType.Error);
            return false;
        }
        ZalmeZa.Commands.CommandLineAction aligner = new ZalmeZa.Commands.CommandLineAction();
        aligner.Command = exePath;
        aligner.WorkingDirectory = System.IO.Path.Combine(this.ANTDirectory, "bin");
        aligner.Arguments = string.Format("-f {2} 4 {0} {1}", QuoteArgument(this.GetApkPath(ApkKind.ReleaseUnsigned)), QuoteArgument(this.GetApkPath(ApkKind.Release)), (Diagnostics4.VerboseLogging) ? "-v" : "");
        return Project.RunCommandAndWait(aligner, BuildMessages2.Normal, (VisualGDBExtensibility.CommandFlags)0, true);
    }
    public void Dispose()
    {
    }
    /// <summary>
    /// Always true for this subsystem.
    /// </summary>
    public bool ShouldUpdateSources
    {
        get
        {
            return true;
        }
    }
    /// <summary>
    /// Selects which APK file name suffix GetApkPath produces.
    /// </summary>
    private enum ApkKind : int
    {
        Debug = 0,
        DebugUnaligned = 1,
        Release = 2,
        ReleaseUnsigned = 3
    }
    /// <summary>
    /// For each framework that has Java reference directories, records those directories relative
    /// to the project directory with forward slashes. A path on another drive stays absolute and is
    /// recorded anyway, after a warning. The list stays null when no framework has reference
    /// directories. The updater targets project.properties in the project directory.
    /// </summary>
    public VisualGDBExtensibility.IMakeFileUpdater CreateMakeFileUpdater(string makefilePath)
    {
        System.Collections.Generic.List<JavaReferenceInfo> jars = null;
        if (this.GradleProject.Frameworks != null)
        {
            foreach (VisualGDB.Android.Frameworks.AndroidFramework framework in this.GradleProject.Frameworks)
            {
                string[] dirs = framework.AbsoluteJavaReferenceDirectories;
                if (dirs != null)
                {
                    JavaReferenceInfo fw = new JavaReferenceInfo();
                    fw.FrameworkID = framework.UniqueID;
                    fw.RelativePaths = new string[dirs.Length];
                    for (int last = 0; last < dirs.Length; last++)
                    {
                        string rel = NativePath.GetRelativePath2(this.ANTDirectory, dirs[last], false);
                        if (NativePath.IsRootedSafe(rel))
                        {
                            Project.ReportLine(string.Format("{0} is located on a different drive letter than your project. Android tools will not be able to build it.", dirs[last]), ZalmeZa.Building.OutputLineType.Warning);
                        }
                        fw.RelativePaths[last] = rel.Replace('\\', '/');
                    }
                    if (jars == null)
                    {
                        jars = new System.Collections.Generic.List<JavaReferenceInfo>();
                    }
                    jars.Add(fw);
                }
            }
        }
        return new UpdaterCatalog.GenericUpdater(System.IO.Path.Combine(this.ANTDirectory, "project.properties"), jars);
    }
}
