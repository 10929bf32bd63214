/*
 * Runs the build tasks end to end on this machine, each test in its own temporary copy of the
 * MSBuildTasks folder that also holds a Debug settings file. A test writes C sources or settings,
 * calls Build to run xbuild on chosen targets with extra properties, then checks the files,
 * response files, log text or dependency database the targets leave behind. Run launches any tool
 * and returns its combined output and exit code. The up-to-date tests also host the check provider
 * through MEF, using HostingProjectSystem as both the configured project and its lock service.
 * Dispose removes the folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenteRel;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Build;
using VisualGDB;
using Xunit;

/// <summary>
/// Builds MSBuildTasks/Project.proj, whose UsingTask lines name the built core, in a project
/// directory of its own. Mono's xbuild runs it: the .NET MSBuild of this machine runs a .NET
/// Framework task assembly only in a task host that Linux does not have.
/// </summary>
public class MSBuildTasksTests : IDisposable
{
    /// <summary>
    /// Tool-name prefix of the host's GNU toolchain, used for the archiver link and in the expected
    /// build script lines.
    /// </summary>
    const string Prefix = "x86_64-linux-gnu-";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh, randomly named
    /// folder.
    /// </summary>
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "msbuildtasks-" + Path.GetRandomFileName());
    readonly string _SettingsFile;

    public MSBuildTasksTests()
    {
        Directory.CreateDirectory(_Dir);
        // Only the top-level files of the MSBuildTasks folder next to the test assembly are
        // copied, not its subfolders.
        foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MSBuildTasks")))
            File.Copy(file, Path.Combine(_Dir, Path.GetFileName(file)));
        _SettingsFile = Path.Combine(_Dir, "Project-Debug.vgdbsettings");
        // The Debug settings file exists before any build. The database tests expect it as a
        // recorded dependency, and the remote database test overwrites it with a source mapping.
        new VisualGDBProjectSettings2 { ConfigurationName = "Debug" }.SaveAsOrThrow(_SettingsFile, true);
    }

    public void Dispose()
    {
        // Cleanup failures are ignored so they cannot mask the test's own result.
        try { Directory.Delete(_Dir, true); } catch { }
    }

    static string Run(string exe, string args, string directory, out int exitCode, string dataHome = null)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory };
        // XDG_DATA_HOME is set only when a test gave a data folder. It makes the program's
        // per-user data land under the test folder.
        if (dataHome != null)
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using (var p = Process.Start(psi))
        {
            // Both pipes are read at once: a tool that fills one while the other is read would
            // otherwise wait for ever.
            var errors = p.StandardError.ReadToEndAsync();
            // Standard error is appended after standard output, so a log searched for a message
            // holds both streams, in that order.
            string output = p.StandardOutput.ReadToEnd() + errors.Result;
            p.WaitForExit();
            exitCode = p.ExitCode;
            return output;
        }
    }

    /// <summary>
    /// Stays null unless a test sets it before building; every later Build passes it to Run.
    /// </summary>
    string _DataHome;

    string Build(string targets, out bool succeeded, params string[] properties)
    {
        // CoreAssembly is the location of the assembly holding BuildHelper; the project's task
        // declarations load it from there.
        string args = "/nologo /v:normal Project.proj /t:" + targets + " /p:CoreAssembly=" + typeof(VisualGDB.MSBuild.BuildHelper).Assembly.Location;
        foreach (var property in properties)
            args += " /p:" + property;
        string output = Run("xbuild", args, _Dir, out int exitCode, _DataHome);
        // Success means only that xbuild exited with 0. Failing tests use this overload and check
        // the log themselves.
        succeeded = exitCode == 0;
        return output;
    }

    string Build(string targets, params string[] properties)
    {
        string output = Build(targets, out bool succeeded, properties);
        // The whole build log becomes the assertion message, so a failed build shows its output.
        Assert.True(succeeded, output);
        return output;
    }

    string Compile(string name, string text)
    {
        // Creates obj/ before gcc writes obj/<name>.o. The source is compiled from the project
        // folder by its relative name.
        Directory.CreateDirectory(Path.Combine(_Dir, "obj"));
        File.WriteAllText(Path.Combine(_Dir, name + ".c"), text);
        string obj = Path.Combine(_Dir, "obj", name + ".o");
        Run("gcc", "-c -o " + obj + " " + name + ".c", _Dir, out int exitCode);
        Assert.Equal(0, exitCode);
        return obj;
    }

    string ArchiverToolPath()
    {
        // A local tool is named <prefix><name>.exe, as in the toolchains of the build machines.
        string dir = Path.Combine(_Dir, "toolchain");
        Directory.CreateDirectory(dir);
        // The link's exit code is not checked; a missing tool shows up later as a failed archive
        // build.
        Run("ln", "-s /usr/bin/" + Prefix + "ar " + Path.Combine(dir, Prefix + "ar.exe"), _Dir, out _);
        // Returned as a ready /p: property so it can be passed straight to Build.
        return "ArchiverToolPath=" + dir;
    }

    [Fact]
    public void ResourceHeaderDeclaresEachEmbeddedFile()
    {
        Directory.CreateDirectory(Path.Combine(_Dir, "res"));
        File.WriteAllText(Path.Combine(_Dir, "res", "logo.png"), "png");
        File.WriteAllText(Path.Combine(_Dir, "res", "font-8x8.bin"), "bin");

        Build("ResourceHeader");

        string text = File.ReadAllText(Path.Combine(_Dir, "gen", "resources.h"));
        // Each embedded file gets start and end symbols. Dots and dashes in its name become
        // underscores, so font-8x8.bin becomes _binary_font_8x8_bin_start.
        Assert.Contains("extern const char _binary_logo_png_start[];", text);
        Assert.Contains("extern const char _binary_logo_png_end[];", text);
        Assert.Contains("extern const char _binary_font_8x8_bin_start[];", text);
    }

    [Fact]
    public void ResourceHeaderNewerThanItsSourcesIsLeftAsItIs()
    {
        Directory.CreateDirectory(Path.Combine(_Dir, "res"));
        Directory.CreateDirectory(Path.Combine(_Dir, "gen"));
        string resource = Path.Combine(_Dir, "res", "logo.png"), header = Path.Combine(_Dir, "gen", "resources.h");
        File.WriteAllText(resource, "png");
        File.WriteAllText(header, "// kept");
        // With the resource five minutes older than the header, the target skips the header and
        // "// kept" survives. Moving the resource five minutes into the future forces a rewrite.
        File.SetLastWriteTime(resource, DateTime.Now.AddMinutes(-5));

        Build("ResourceHeader");
        Assert.Equal("// kept", File.ReadAllText(header));

        File.SetLastWriteTime(resource, DateTime.Now.AddMinutes(5));
        Build("ResourceHeader");
        Assert.Contains("_binary_logo_png_start", File.ReadAllText(header));
    }

    [Fact]
    public void GCCLinkLinksTheObjectsWithTheToolchainsDriver()
    {
        Compile("main", "#include <stdio.h>\n#include <math.h>\nint main(int c, char **v) { printf(\"linked %d\\n\", (int)sqrt(c * 16.0)); return 0; }\n");

        // Libraries=m becomes -lm at the end of the response file. The program then runs with one
        // argument, so sqrt(1 * 16.0) gives 4.
        string log = Build("Link", "Libraries=m");

        Assert.Contains("Linking Debug/app...", log);
        Assert.Equal("-o Debug/app  obj/main.o -lm", File.ReadAllText(Path.Combine(_Dir, "Debug", "app.link.rsp")));
        Assert.Equal("linked 4\n", Run(Path.Combine(_Dir, "Debug", "app"), "", _Dir, out int exitCode));
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void GCCLinkRelinksOnlyWhenTheFlagsOrAnInputChange()
    {
        string obj = Compile("main", "int main() { return 0; }\n");
        string app = Path.Combine(_Dir, "Debug", "app");
        Build("Link");
        // The app is set ten minutes back and its object one minute before that, so the next link
        // with unchanged flags must leave the app's time as it is.
        var linked = DateTime.Now.AddMinutes(-10);
        File.SetLastWriteTime(app, linked);
        File.SetLastWriteTime(obj, linked.AddMinutes(-1));

        Build("Link");
        Assert.Equal(linked, File.GetLastWriteTime(app));

        // Only the added -s flag differs, yet the app is relinked.
        Build("Link", "LinkerOptions=-s");
        Assert.NotEqual(linked, File.GetLastWriteTime(app));

        File.SetLastWriteTime(app, linked);
        // Flags now match the previous link, but the object is newer than the app, so it relinks
        // again.
        File.SetLastWriteTime(obj, linked.AddMinutes(1));
        Build("Link", "LinkerOptions=-s");
        Assert.NotEqual(linked, File.GetLastWriteTime(app));
    }

    [Fact]
    public void GCCLinkPutsARelativeRPATHUnderTheOutputsFolder()
    {
        Compile("main", "int greet(void);\nint main() { return greet(); }\n");
        Directory.CreateDirectory(Path.Combine(_Dir, "Debug", "lib"));
        File.WriteAllText(Path.Combine(_Dir, "greet.c"), "int greet(void) { return 7; }\n");
        Run("gcc", "-shared -fPIC -o Debug/lib/libgreet.so greet.c", _Dir, out int exitCode);
        Assert.Equal(0, exitCode);

        // The library sits in Debug/lib and RPATH=lib is resolved relative to the app's folder.
        // Without it, the app could not load libgreet.so at run time and would not exit with
        // greet's 7.
        Build("Link", "Libraries=greet", "LinkerOptions=-LDebug/lib", "RPATH=lib");

        string output = Run(Path.Combine(_Dir, "Debug", "app"), "", _Dir, out exitCode);
        Assert.True(exitCode == 7, output);
    }

    [Fact]
    public void LinkerErrorsReachTheBuildLogAsErrors()
    {
        Compile("main", "void missing_function(void);\nint main() { missing_function(); return 0; }\n");

        string log = Build("Link", out bool succeeded);

        Assert.False(succeeded);
        // The undefined reference must appear on a log line that also says "error", so MSBuild
        // counts it as an error. The failed link leaves no app behind.
        Assert.Contains(log.Split('\n'), l => l.Contains("error") && l.Contains("undefined reference to `missing_function'"));
        Assert.False(File.Exists(Path.Combine(_Dir, "Debug", "app")));
    }

    [Fact]
    public void TheUpToDateDatabaseHoldsTheExtraDependenciesAndTheLink()
    {
        string obj = Compile("main", "int main() { return 0; }\n");
        string database = Path.Combine(_Dir, "Debug", "Project.vgdbdeps");

        Build("FastUpToDateCheck", "FastUpToDateCheckDatabaseFile=Debug/Project.vgdbdeps");
        var initial = new FastDependencyDatabase(database);
        Assert.True(initial.IsValid);
        // Before any link, the database holds just the settings file.
        Assert.Equal(new[] { _SettingsFile }, initial.AllData.Select(kv => kv.Key));

        Build("Link", "FastUpToDateCheckDatabaseFile=Debug/Project.vgdbdeps");

        // What the fast up-to-date check of part 001 reads back.
        var db = new FastDependencyDatabase(database);
        Assert.True(db.IsValid);
        // After linking, the database is marked as coming from the linker alone. It holds the
        // settings file, the app and the object, each stored with its current write time.
        Assert.Equal(FastDependencyDatabase.DependencyRecordSource.Linker, db.PresentSourcesAndFlags);
        var records = db.AllData.ToDictionary(kv => kv.Key, kv => kv.Value);
        Assert.Equal(new[] { _SettingsFile, Path.Combine(_Dir, "Debug", "app"), obj }.OrderBy(p => p), records.Keys.OrderBy(p => p));
        foreach (var kv in records)
            Assert.Equal(File.GetLastWriteTime(kv.Key), kv.Value);
    }

    /// <summary>
    /// The IDE's project system as it hosts the fast up-to-date check of part 001 (through MEF):
    /// the configured project is Project.proj, evaluated with the build's database file (by
    /// Mono's MSBuild, see MonoMSBuild).
    /// </summary>
    class HostingProjectSystem : ConfiguredProject, IProjectLockService
    {
        public string ProjectFile, Database;
        /// <summary>
        /// Both explicit members return null; the provider under test is given only the lock
        /// service's project.
        /// </summary>
        UnconfiguredProject ConfiguredProject.UnconfiguredProject => null;
        Microsoft.VisualStudio.ProjectSystem.ProjectConfiguration ConfiguredProject.ProjectConfiguration => null;
        /// <summary>
        /// Each read lock evaluates Project.proj afresh in a new collection, with the test's
        /// database path as a global property, and the releaser hands back that evaluated project.
        /// </summary>
        public Task<ProjectLockReleaser> ReadLockAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var properties = new Dictionary<string, string> { { "FastUpToDateCheckDatabaseFile", Database } };
            var projects = new Microsoft.Build.Evaluation.ProjectCollection();
            var project = new Microsoft.Build.Evaluation.Project(Microsoft.Build.Construction.ProjectRootElement.Open(ProjectFile, projects), properties, null, projects);
            return Task.FromResult(new ProjectLockReleaser((p, c) => Task.FromResult(project), null));
        }
    }

    bool FastUpToDateCheckPasses(string database)
    {
        var host = new HostingProjectSystem { ProjectFile = Path.Combine(_Dir, "Project.proj"), Database = database };
        // The catalog holds only FenteRelProvider. Exporting the host under both interfaces
        // satisfies its imports, and the check is awaited synchronously with TextWriter.Null
        // discarding its log.
        using (var container = new CompositionContainer(new TypeCatalog(typeof(FenteRelProvider))))
        {
            container.ComposeExportedValue<ConfiguredProject>(host);
            container.ComposeExportedValue<IProjectLockService>(host);
            return container.GetExportedValue<IBuildUpToDateCheckProvider>().IsUpToDateAsync(BuildAction.Build, TextWriter.Null).Result;
        }
    }

    [Fact]
    public void GCCCompileBuildsTheProgramOnceAndTheFastUpToDateCheckSeesItsSourcesAndHeaders()
    {
        Directory.CreateDirectory(Path.Combine(_Dir, "src"));
        Directory.CreateDirectory(Path.Combine(_Dir, "inc"));
        string header = Path.Combine(_Dir, "inc", "util.h"), source = Path.Combine(_Dir, "src", "util.c");
        File.WriteAllText(header, "int twice(int x);\n");
        File.WriteAllText(Path.Combine(_Dir, "src", "main.c"), "#include <stdio.h>\n#include \"util.h\"\nint main() { printf(\"%d %d\\n\", twice(FOO), BAR); return 0; }\n");
        File.WriteAllText(source, "int twice(int x) { return 2 * x; }\n");
        const string database = "FastUpToDateCheckDatabaseFile=Debug/Project.vgdbdeps";

        string log = Build("Build", database);
        Assert.Contains("Compiling src/util.c...", log);
        // FOO=1 gives twice(1) = 2, and -DBAR defines BAR as 1, so the program prints "2 1". The
        // includes, defines and options appear in the response file in that order, followed by the
        // dependency-file flags.
        Assert.Equal("-Iinc -I/usr/include/extra -DFOO=1 -DBAR -O2 -g -Wall -Wextra -c src/main.c -o obj/main.o -MD -MF obj/main.d", File.ReadAllText(Path.Combine(_Dir, "obj", "main.gcc.rsp")));
        Assert.Equal("2 1\n", Run(Path.Combine(_Dir, "Debug", "app"), "", _Dir, out _));
        Assert.True(FastUpToDateCheckPasses("Debug/Project.vgdbdeps"));

        // main.c alone read the header.
        File.SetLastWriteTime(header, DateTime.Now);
        // A newer header makes the check fail. The rebuild then compiles main.c, which the
        // recorded dependencies list as the header's only reader.
        Assert.False(FastUpToDateCheckPasses("Debug/Project.vgdbdeps"));
        log = Build("Build", database);
        Assert.Contains("Compiling src/main.c...", log);
        Assert.DoesNotContain("Compiling src/util.c", log);

        // A third build with nothing changed compiles nothing, and the check passes again until
        // util.c is touched.
        Assert.DoesNotContain("Compiling", Build("Build", database));
        Assert.True(FastUpToDateCheckPasses("Debug/Project.vgdbdeps"));
        File.SetLastWriteTime(source, DateTime.Now);
        Assert.False(FastUpToDateCheckPasses("Debug/Project.vgdbdeps"));
    }

    [Fact]
    public void TheRemoteBuildMakefileBuildsTheProjectWithMake()
    {
        Compile("main", "int main() { return 3; }\n");

        // RemoteBuild only writes Debug/Project.msbuild-mak; nothing is linked until make runs it.
        Build("RemoteBuild");
        Assert.False(File.Exists(Path.Combine(_Dir, "Debug", "app")));

        // The build machine runs the makefile in the project's directory, as here.
        string log = Run("make", "-f Debug/Project.msbuild-mak", _Dir, out int exitCode);
        Assert.Equal(0, exitCode);
        Assert.Contains("Linking Debug/app...", log);
        Run(Path.Combine(_Dir, "Debug", "app"), "", _Dir, out exitCode);
        Assert.Equal(3, exitCode);
    }

    [Fact]
    public void TheRemoteBuildNinjaFileBuildsTheProjectWithNinja()
    {
        Compile("main", "int main() { return 3; }\n");

        // RemoteBuildTool=Ninja makes the same target write a ninja file instead of a makefile.
        Build("RemoteBuild", "RemoteBuildTool=Ninja");

        string log = Run("ninja", "-f Debug/Project.msbuild-ninja", _Dir, out int exitCode);
        Assert.Equal(0, exitCode);
        Assert.Contains("Linking Debug/app...", log);
        Assert.True(File.Exists(Path.Combine(_Dir, "Debug", "app")));
    }

    [Fact]
    public void GenericGNUToolRunsItsCommandTemplateOverTheSources()
    {
        Compile("a", "int a(void) { return 1; }\n");
        Compile("b", "int b(void) { return 2; }\n");

        Build("Archive", ArchiverToolPath());

        // The command template expands into one response file listing every object. "ar t" then
        // shows both members were stored.
        Assert.Equal("rcs libutil.a obj/a.o obj/b.o", File.ReadAllText(Path.Combine(_Dir, "libutil.ar.rsp")));
        Assert.Equal("a.o\nb.o\n", Run("/usr/bin/" + Prefix + "ar", "t libutil.a", _Dir, out int exitCode));
    }

    [Fact]
    public void GenericGNUToolNeedsAnOutputForEachSourceWhenRepeated()
    {
        Compile("a", "int a(void) { return 1; }\n");
        Compile("b", "int b(void) { return 2; }\n");

        // RepeatForEachSource asks for one command per source, but no outputs are given, so the
        // list lengths differ and the build fails.
        string log = Build("Archive", out bool succeeded, ArchiverToolPath(), "RepeatForEachSource=true");

        Assert.False(succeeded);
        Assert.Contains("Mismatching lengths of source/output lists", log);
    }

    [Fact]
    public void TheLocalBuildScriptGetsEachCommandOfTheBuild()
    {
        Compile("main", "int main() { return 0; }\n");

        // LocalBuildScript runs first, so the link and archive that follow append their commands
        // to build.bat in build order. Each command reads its .rsp file and exits the script on
        // failure.
        Build("LocalBuildScript;Link;Archive", ArchiverToolPath(), "LocalBuildScript=build.bat");

        Assert.Equal(new[]
        {
            "@echo off",
            "REM Run this file to build the project outside of the IDE.",
            "REM WARNING: if using a different machine, copy the .rsp files together with this script.",
            "echo Linking Debug/app...",
            "/usr/bin/" + Prefix + "g++ @Debug/app.link.rsp || exit 1",
            Path.Combine(_Dir, "toolchain", Prefix + "ar.exe") + " @libutil.ar.rsp || exit 1",
        }, File.ReadAllLines(Path.Combine(_Dir, "build.bat")));
    }

    [Fact]
    public void ObjectDirectoriesAreListedOncePerFolder()
    {
        string log = Build("ObjectDirectories");

        // "Object directory: " is 18 characters long, so Substring(18) keeps just the path.
        var directories = log.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Object directory: ")).Select(l => l.Substring(18));
        // Duplicates are not allowed and order is ignored: three distinct folders are expected.
        Assert.Equal(new[] { "obj", "obj/drivers", "out" }, directories.OrderBy(d => d));
    }

    [Fact]
    public void ExpandedCommandLinesCarryEveryFlagOfTheSource()
    {
        string log = Build("IntelliSense");

        // The include folder is made absolute and every flag is joined with semicolons; -std=gnu11
        // appears here but not in the compile response file.
        Assert.Contains("Command line of src/main.c: -I" + Path.Combine(_Dir, "inc") + ";-I/usr/include/extra;-DFOO=1;-DBAR;-O2;-g;-Wall;-Wextra;-std=gnu11", log);
    }

    [Fact]
    public void TeamSynchronizationAddsTheSharedSSHHosts()
    {
        // The program's data folder (the user's local application data) is moved into the test
        // folder for the build.
        _DataHome = Path.Combine(_Dir, "data");
        string dataDir = Path.Combine(_DataHome, "VisualGDB"), shared = Path.Combine(_Dir, "shared");
        Directory.CreateDirectory(dataDir);
        Directory.CreateDirectory(shared);
        // The state file turns team settings on and points them at the shared folder. The shared
        // settings file carries one SSH connection whose host name includes a port.
        BSPEngine.XmlTools.SaveObject(new VisualGDB.Backend.TeamSettings.TeamSettingsState { Enabled = true, Location = shared }, Path.Combine(dataDir, "TeamSettingsState.xml"));
        var team = new VisualGDB.Backend.TeamSettings.VisualGDBTeamSettings();
        team.SharedConnections.Add(new VisualGDB.Backend.TeamSettings.VisualGDBTeamSettings.SharedSSHConnectionSettings { Settings = new VisualTTY.SSHConnectionSettings { HostName = "buildhost:2222", UserName = "builder" } });
        BSPEngine.XmlTools.SaveObject(team, Path.Combine(shared, "TeamSettings.xml"));

        Build("TeamSync");

        // The stored settings are found by the bare host name and user, while keeping the host
        // name with its port.
        var stored = new SshSettingsStore(Path.Combine(dataDir, "SSHKeys")).FindSSHSettingsForHost("buildhost", "builder");
        Assert.NotNull(stored);
        Assert.Equal("buildhost:2222", stored.HostName);
        var state = BSPEngine.XmlTools.LoadObject<VisualGDB.Backend.TeamSettings.TeamSettingsState>(Path.Combine(dataDir, "TeamSettingsState.xml"));
        // The build records the shared file's write time in the state file; both sides are
        // compared in UTC.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(shared, "TeamSettings.xml")), state.Timestamp.ToUniversalTime());
    }
    /// <summary>
    /// An embedded-style program linked by gcc at Debug/app: its code at a FLASH address, its
    /// data at a RAM address. Returns the total size of its allocated sections at or above
    /// the RAM address, as readelf lists them.
    /// </summary>
    ulong LinkEmbeddedProgram()
    {
        Directory.CreateDirectory(Path.Combine(_Dir, "Debug"));
        // counter is initialized, so it goes to the data section; buffer is uninitialized, so it
        // goes to the uninitialized-data section. _start stands in for the runtime that -nostdlib
        // leaves out.
        File.WriteAllText(Path.Combine(_Dir, "prog.c"), "int counter = 5;\nchar buffer[1000];\nint main(void) { buffer[0] = 1; return counter; }\nvoid _start(void) { main(); for (;;) ; }\n");
        // -Ttext and -Tdata place code at the FLASH address and data at the RAM address. No PIE
        // and no build id keep the section layout fixed.
        Run("gcc", "-O0 -nostdlib -static -fno-pie -no-pie -Wl,--build-id=none -Wl,-Ttext=0x08000000 -Wl,-Tdata=0x20000000 -o Debug/app prog.c", _Dir, out int exitCode);
        Assert.Equal(0, exitCode);

        ulong ram = 0;
        // Reads the section table row by row. Group 2 is the address, group 3 the size, and group
        // 4 must contain the A flag, so only allocated sections are counted.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(Run("readelf", "-SW Debug/app", _Dir, out _), @"\]\s+(\S+)\s+\S+\s+([0-9a-f]+)\s+[0-9a-f]+\s+([0-9a-f]+)\s+[0-9a-f]+\s+(\S*A\S*)\s"))
            if (Convert.ToUInt64(m.Groups[2].Value, 16) >= 0x20000000)
                ram += Convert.ToUInt64(m.Groups[3].Value, 16);
        // The sum of the sizes of allocated sections at or above the RAM address is what the build
        // must report as RAM use.
        return ram;
    }

    [Fact]
    public void CompleteEmbeddedBuildReportsTheUseOfEachMemoryOfTheLinkerScript()
    {
        ulong ram = LinkEmbeddedProgram();
        File.WriteAllText(Path.Combine(_Dir, "layout.ld"), "RAM_SIZE = 32K;\nMEMORY\n{\n  FLASH (rx) : ORIGIN = 0x08000000, LENGTH = 64K /* main FLASH */\n  RAM (rwx) : ORIGIN = 0x20000000, LENGTH = RAM_SIZE\n  CCMRAM (rw) : ORIGIN = 0x10000000, LENGTH = 0x2000\n}\n");

        string log = Build("CompleteEmbeddedBuild", "EffectiveLinkerScript=layout.ld", "OutputMemoryUtilization=true");

        // 64K in the script is 65536 bytes. RAM_SIZE of 32K gives 32768, and 0x2000 gives 8192
        // with nothing placed there, so 0.0%. With a script supplied, no region is guessed.
        Assert.Matches(@"FLASH:\s+[1-9]\d* of\s+65536 bytes used", log);
        Assert.Matches(@"RAM:\s+" + ram + @" of\s+32768 bytes used", log);
        Assert.Matches(@"CCMRAM:\s+0 of\s+8192 bytes used \(0\.0%\)", log);
        Assert.DoesNotContain("guessed", log);
    }

    [Fact]
    public void OutputMemoryUtilizationGuessesFlashAndRamWithoutALinkerScript()
    {
        ulong ram = LinkEmbeddedProgram();

        // Without a linker script, the regions are inferred from section addresses, and the log
        // says so.
        string log = Build("MemoryUtilization");

        Assert.Contains("Memory utilization of app (memory regions guessed from the section addresses):", log);
        Assert.Matches(@"RAM:\s+" + ram + @" of\s+\d+ bytes used", log);
    }

    [Fact]
    public void ExternalMemoryInitializationFilesHoldTheDataLoadedOutsideTheStartMemory()
    {
        LinkEmbeddedProgram();

        Build("CompleteEmbeddedBuild", "GenerateExternalMemoryInitializationFiles=true");

        // The program starts from FLASH, which the debugger programs from the ELF file; the
        // initialized data is loaded at its RAM address.
        Assert.False(File.Exists(Path.Combine(_Dir, "Debug", "app-FLASH.bin")));
        // No FLASH image is written because the program starts from FLASH. The RAM image begins
        // with counter's value 5 as a little-endian 32-bit int.
        byte[] image = File.ReadAllBytes(Path.Combine(_Dir, "Debug", "app-RAM.bin"));
        Assert.Equal(new byte[] { 5, 0, 0, 0 }, image.Take(4).ToArray());
    }
    /// <summary>
    /// A project that make builds into Debug/app, with its settings file.
    /// </summary>
    string CreateMakeProject(string source)
    {
        File.WriteAllText(Path.Combine(_Dir, "main.c"), source);
        // Debug/app is rebuilt from main.c, and clean removes the whole Debug folder.
        File.WriteAllText(Path.Combine(_Dir, "Makefile"), "Debug/app: main.c\n\tmkdir -p Debug\n\tgcc main.c -o $@\n\nclean:\n\trm -rf Debug\n");
        string settingsFile = Path.Combine(_Dir, "make-Debug.vgdbsettings");
        new VisualGDBProjectSettings2 { ConfigurationName = "Debug", Build = new VisualGDB.Backend.Subsystems.Build.Make.MakeBuildSubsystemSettings { MakeFilePathRelativeToSourceDir = "Makefile" } }.SaveAsOrThrow(settingsFile, true);
        // Returned as a /p: property for the Launch target.
        return "LaunchSettingsFile=" + settingsFile;
    }

    [Fact]
    public void LaunchVisualGDBBuildsAndCleansTheProject()
    {
        string settings = CreateMakeProject("int main() { return 0; }\n");

        string log = Build("Launch", "Action=Build", settings);
        Assert.Contains("gcc main.c -o Debug/app", log);
        Assert.True(File.Exists(Path.Combine(_Dir, "Debug", "app")));

        Build("Launch", "Action=Clean", settings);
        Assert.False(Directory.Exists(Path.Combine(_Dir, "Debug")));
    }

    [Fact]
    public void AFailedLaunchReportsTheErrorAndMarksTheUpToDateDatabaseFailed()
    {
        string settings = CreateMakeProject("int main() { return undefined_name; }\n");
        Build("FastUpToDateCheck", "FastUpToDateCheckDatabaseFile=Project.vgdbdeps");

        string log = Build("Launch", out bool succeeded, "Action=Build", settings, "FastUpToDateCheckDatabaseFile=Project.vgdbdeps");

        Assert.False(succeeded);
        // The compiler error is rewritten as file(line,column): error, which MSBuild reads as an
        // error.
        Assert.Matches(@"main\.c\(1,\d+\): error\b.*undefined_name", log);
        var db = new FastDependencyDatabase(Path.Combine(_Dir, "Project.vgdbdeps"));
        // Only the two flags are compared; other source bits in the database may be set.
        Assert.Equal(FastDependencyDatabase.DependencyRecordSource.HasErrors | FastDependencyDatabase.DependencyRecordSource.IsIncomplete, db.PresentSourcesAndFlags & (FastDependencyDatabase.DependencyRecordSource.HasErrors | FastDependencyDatabase.DependencyRecordSource.IsIncomplete));
    }

    /// <summary>
    /// A project that MSBuild builds for the product's platform, whose makefile MSBuild generated
    /// into Debug; the build machine is this computer, which sees the sources where they are.
    /// </summary>
    string CreateMSBuildProject(string source, bool mapSources = true)
    {
        File.WriteAllText(Path.Combine(_Dir, "main.c"), source);
        File.WriteAllText(Path.Combine(_Dir, "Project.vcxproj"), "<Project DefaultTargets=\"Build\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">\n  <ItemGroup>\n    <ProjectConfiguration Include=\"Debug|VisualGDB\"><Configuration>Debug</Configuration><Platform>VisualGDB</Platform></ProjectConfiguration>\n    <ClCompile Include=\"main.c\" />\n  </ItemGroup>\n</Project>\n");
        Directory.CreateDirectory(Path.Combine(_Dir, "Debug"));
        // The makefile stands in for the one MSBuild generates; it must already exist in Debug
        // before Launch runs it.
        File.WriteAllText(Path.Combine(_Dir, "Debug", "Project.msbuild-mak"), "all: Debug/app\n\nDebug/app: main.c\n\tgcc main.c -o $@\n");
        string settingsFile = Path.Combine(_Dir, "msbuild-Debug.vgdbsettings");
        var mapping = new VisualGDBProjectHelpers.SourceDirMapping();
        // Mapping the folder onto itself lets the makefile's local path translate to a remote
        // path. Leaving the mapping out produces the "No remote path" failure.
        if (mapSources)
            mapping.Directories.Add(new VisualGDBProjectHelpers.SourceDirMappingEntry { LocalDir = _Dir, RemoteDir = _Dir });
        new VisualGDBProjectSettings2
        {
            ConfigurationName = "Debug",
            Project = new VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings { CustomSourceDirectories = mapping },
            Build = new VisualGDB.Backend.Subsystems.Build.MSBuild.MSBuildSubsystemSettings { ProjectFile = "Project.vcxproj", PlatformName = "VisualGDB" },
        }.SaveAsOrThrow(settingsFile, true);
        return "LaunchSettingsFile=" + settingsFile;
    }

    [Fact]
    public void CoverageDataOfAnEarlierBuildIsDetachedFromTheNewlyLinkedTarget()
    {
        string obj = Path.Combine(_Dir, "obj"), target = Path.Combine(_Dir, "Debug", "app");
        Directory.CreateDirectory(obj);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.WriteAllText(Path.Combine(obj, "main.o"), "");
        File.WriteAllText(Path.Combine(obj, "util.o"), "");
        File.WriteAllText(target, "");
        DateTime linked = File.GetLastWriteTime(target);
        // main.gcda was counted by a run of the build before; util.gcda by a run of this one.
        File.WriteAllText(Path.Combine(obj, "main.gcda"), "");
        // main.gcda is five minutes older than the target and util.gcda one minute newer, so only
        // main.gcda is removed, giving a count of 1.
        File.SetLastWriteTime(Path.Combine(obj, "main.gcda"), linked.AddMinutes(-5));
        File.WriteAllText(Path.Combine(obj, "util.gcda"), "");
        File.SetLastWriteTime(Path.Combine(obj, "util.gcda"), linked.AddMinutes(1));

        string log = Build("DetachCoverage");

        Assert.False(File.Exists(Path.Combine(obj, "main.gcda")));
        Assert.True(File.Exists(Path.Combine(obj, "util.gcda")));
        Assert.Contains("Detached outdated coverage data of 1 object file(s) from app", log);
    }

    [Fact]
    public void TheRemoteUpToDateDatabaseHoldsTheTransferredSourcesThatStillExist()
    {
        _DataHome = Path.Combine(_Dir, "data");
        const string remote = "/home/builder/project";
        var mapping = new VisualGDBProjectHelpers.SourceDirMapping();
        mapping.Directories.Add(new VisualGDBProjectHelpers.SourceDirMappingEntry { LocalDir = _Dir, RemoteDir = remote });
        // The Debug settings file is rewritten so the project maps its folder to a remote path.
        new VisualGDBProjectSettings2 { ConfigurationName = "Debug", Project = new VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings { CustomSourceDirectories = mapping } }.SaveAsOrThrow(_SettingsFile, true);
        Directory.CreateDirectory(Path.Combine(_Dir, "src"));
        Directory.CreateDirectory(Path.Combine(_Dir, "Debug"));
        File.WriteAllText(Path.Combine(_Dir, "main.c"), "int main() { return 0; }\n");
        File.WriteAllText(Path.Combine(_Dir, "src", "util.c"), "int util;\n");

        // The record that the upload of the sources to the build machine left in the program's
        // data folder; gone.c was uploaded and deleted since.
        var transfers = new DownloadOptions(Path.Combine(_DataHome, "VisualGDB", "Cache", "SourceTransfers"));
        using (var record = transfers.a(_Dir, remote, DownloadOptions.g.b))
        {
            // Each copy is recorded with a size and a write time. gone.c is never created locally,
            // so it must not reach the database.
            record.RecordCopy("main.c", 25, File.GetLastWriteTime(Path.Combine(_Dir, "main.c")));
            record.RecordCopy("src/util.c", 10, File.GetLastWriteTime(Path.Combine(_Dir, "src", "util.c")));
            record.RecordCopy("gone.c", 1, DateTime.Now);
        }

        Build("RemoteUpToDateCheck", "FastUpToDateCheckDatabaseFile=Debug/Project.vgdbdeps");

        var db = new FastDependencyDatabase(Path.Combine(_Dir, "Debug", "Project.vgdbdeps"));
        // The database is marked as coming from file transfer only, and it holds just the two
        // sources that exist, with their current write times.
        Assert.Equal(FastDependencyDatabase.DependencyRecordSource.FileTransfer, db.PresentSourcesAndFlags);
        var records = db.AllData.ToDictionary(kv => kv.Key, kv => kv.Value);
        Assert.Equal(new[] { Path.Combine(_Dir, "main.c"), Path.Combine(_Dir, "src", "util.c") }.OrderBy(p => p), records.Keys.OrderBy(p => p));
        foreach (var kv in records)
            Assert.Equal(File.GetLastWriteTime(kv.Key), kv.Value);
    }

    [Fact]
    public void LaunchVisualGDBRunsTheGeneratedMakefileOfAnMSBuildProjectAndCleansIt()
    {
        string settings = CreateMSBuildProject("int main() { return 0; }\n");

        // Launch runs the pre-generated makefile through make; Clean then removes Debug, makefile
        // included.
        string log = Build("Launch", "Action=Build", settings, "GeneratedMakefile=Debug/Project.msbuild-mak", "RemoteBuildTool=Make");
        Assert.Contains("gcc main.c -o Debug/app", log);
        Assert.True(File.Exists(Path.Combine(_Dir, "Debug", "app")));

        Build("Launch", "Action=Clean", settings, "GeneratedMakefile=Debug/Project.msbuild-mak", "RemoteBuildTool=Make");
        Assert.False(Directory.Exists(Path.Combine(_Dir, "Debug")));
    }

    [Fact]
    public void AnMSBuildProjectWithoutARemotePathForItsMakefileFails()
    {
        string settings = CreateMSBuildProject("int main() { return 0; }\n", false);

        string log = Build("Launch", out bool succeeded, "Action=Build", settings, "GeneratedMakefile=Debug/Project.msbuild-mak", "RemoteBuildTool=Make");

        Assert.False(succeeded);
        // Without a source mapping, the makefile's local path cannot be translated, the build
        // fails, and nothing is built.
        Assert.Contains("No remote path corresponds to " + Path.Combine(_Dir, "Debug", "Project.msbuild-mak"), log);
        Assert.False(File.Exists(Path.Combine(_Dir, "Debug", "app")));
    }
}
