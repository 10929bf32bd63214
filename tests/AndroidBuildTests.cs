/*
 * Sets up an Android project in a temporary folder that holds ndk-build scripts, both Unix and
 * Windows names, which write their arguments to ndk-args.txt. It then resolves the build plug-in
 * for the Android settings and checks that the steps it creates throw NotSupportedException for
 * build and clean. Finally it checks that no script ran.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

/// <summary>
/// The NDK+Ant build of an Android project: its settings get the Android build plug-in, and its
/// build and clean stay behind the edition check (no licence here), so ndk-build never runs.
/// </summary>
public class AndroidBuildTests
{
    /// <summary>
    /// Uses the temporary folder as both the NDK and the project directory and reports no modules,
    /// frameworks or CMake project.
    /// </summary>
    class AndroidProject : WindowsProject, AndroidBuildContext
    {
        readonly string _Directory;
        public AndroidProject(ProjectContext4 context, string directory) : base(context, new WindowsProjectSubsystemSettings()) { _Directory = directory; }
        public CMakeProjectModel GetAssociatedProject(ProjectConfiguration context) => null;
        public NdkBuildSubsystemBase.NativeBuildSettings GetNativeBuildSettings(BuildEnvironment environment) => new NdkBuildSubsystemBase.NativeBuildSettings { NdkDirectory = _Directory, ProjectDirectory = _Directory };
        public VisualGDB.Android.AndroidModule[] NativeTargets => null;
        public VisualGDB.Android.Frameworks.AndroidFramework[] Frameworks => null;
        public string FindStandaloneApplication(PathSegments project) => null;
        public IBuildSettingsProvider CreateEditor(PathSegments project, BuildSettingsProvider buildSettings, TemplateOptions debugSettings) => new NdkProjectEditor(_Directory);
    }

    [Fact]
    public void AndroidSettingsGetTheNdkPluginWhoseBuildAndCleanStopAtTheEditionCheck()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ndkbuild-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // Stands in for ndk-build: records that it ran.
        foreach (var name in new[] { "ndk-build", "ndk-build.cmd" })
            File.WriteAllText(Path.Combine(dir, name), "echo \"$@\" > ndk-args.txt\n");
        var build = new AndroidBuildSubsystemSettings { JNIOnlyBuild = true, IsDebugConfiguration = true };
        var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new WindowsProjectSubsystemSettings(), Build = build };

        // The plug-in is looked up from the build settings object, and its name identifies the
        // Android build plug-in.
        var plugin = ConfigurationLocator.Locate<IPathResolver2>(build, true);
        Assert.Equal("com.visualgdb.build.android", plugin.Name);
        using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        using (var steps = plugin.Resolve(context, new AndroidProject(context, dir)).CreateBuildSteps(context))
        {
            Assert.IsType<AndroidBuildSubsystem>(steps);
            Assert.Throws<NotSupportedException>(() => steps.Build(false, null));
            Assert.Throws<NotSupportedException>(() => steps.Clean(null));
        }
        // No ndk-args.txt means neither script ran during the refused build or clean.
        Assert.False(File.Exists(Path.Combine(dir, "ndk-args.txt")));
    }
}
