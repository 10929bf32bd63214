/*
 * Covers the CMake backend end to end. It configures a real two-target project with cmake and
 * Ninja and reads the file-API reply into an extended code model. It drives the file-API client
 * and the server-mode client into a CMakeReplyLoader. It round-trips build settings, source path
 * mappings and a few JSON field types. Both client tests capture the loader's CodeModelLoaded and
 * ErrorRaised events in locals and check them once BeginQuery returns. The real-cmake tests need
 * cmake, Ninja and a C compiler on the PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Core.CMakeClient;
using Xunit;

public class CMakeProjectTests : IDisposable
{
    /// <summary>
    /// One unique folder per test instance; xUnit creates an instance for each test, so the
    /// constructor and Dispose bracket every test.
    /// </summary>
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "s03-cmake-" + Guid.NewGuid().ToString("N"));

    public CMakeProjectTests()
    {
        Directory.CreateDirectory(_Dir);
    }

    public void Dispose()
    {
        Directory.Delete(_Dir, true);
    }

    /// <summary>
    /// Runs a tool to completion and fails the test with the command line and its combined output
    /// when the exit code is not zero.
    /// </summary>
    static void Run(string exe, string args, string dir)
    {
        var psi = new ProcessStartInfo(exe, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            // Standard output is read to its end before standard error, so the failure message
            // lists output lines first.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, exe + " " + args + ":\n" + output);
        }
    }

    /// <summary>
    /// A project with a library and an executable linked to it; returns its source directory.
    /// </summary>
    string WriteProject()
    {
        // Writes a top-level file that adds lib as a subdirectory and links the executable app to
        // util, plus lib/CMakeLists.txt defining util as a static library; main.c returns util()'s
        // result.
        string src = Path.Combine(_Dir, "src");
        Directory.CreateDirectory(Path.Combine(src, "lib"));
        File.WriteAllText(Path.Combine(src, "CMakeLists.txt"), "cmake_minimum_required(VERSION 3.10)\nproject(demo C)\nadd_subdirectory(lib)\nadd_executable(app main.c)\ntarget_link_libraries(app util)\n");
        File.WriteAllText(Path.Combine(src, "lib", "CMakeLists.txt"), "add_library(util STATIC util.c)\n");
        File.WriteAllText(Path.Combine(src, "main.c"), "int util(void);\nint main(void) { return util(); }\n");
        File.WriteAllText(Path.Combine(src, "lib", "util.c"), "int util(void) { return 0; }\n");
        return src;
    }

    /// <summary>
    /// Configures a project with a library and an executable linked to it, asking CMake for the
    /// code model through the file API, and reads the reply the way the reply loader does.
    /// </summary>
    CMakeFileAPIModel.CodeModel ConfigureAndReadCodeModel()
    {
        string src = WriteProject(), build = Path.Combine(_Dir, "build");

        // An empty codemodel-v2 file in the query folder asks CMake to write a code model reply
        // during configure.
        string query = Path.Combine(build, ".cmake", "api", "v1", "query");
        Directory.CreateDirectory(query);
        File.WriteAllText(Path.Combine(query, "codemodel-v2"), "");
        // The build folder is the working directory, so CMake generates there from the quoted
        // source path.
        Run("cmake", "-G Ninja -DCMAKE_BUILD_TYPE=Debug \"" + src + "\"", build);

        string reply = Path.Combine(build, ".cmake", "api", "v1", "reply");
        string indexFile = Directory.GetFiles(reply, "index-*.json").OrderByDescending(f => f).First();
        var index = JsonSerialization.Deserialize<CMakeFileAPIModel.Index>(JsonReader.ParseDocument(File.ReadAllText(indexFile)));
        // The index maps the codemodel-v2 request to the reply file that holds it.
        var codeModel = JsonSerialization.Deserialize<CMakeFileAPIModel.CodeModel>(JsonReader.ParseDocument(File.ReadAllText(Path.Combine(reply, index.reply["codemodel-v2"].jsonFile))));
        // Each configuration's LoadedTargets is filled from the target files that the
        // configuration references, one per entry and in the same order.
        for (int i = 0; i < codeModel.configurations.Length; i++)
            codeModel.configurations[i].LoadedTargets = codeModel.configurations[i].targets.Select(t => JsonSerialization.Deserialize<CMakeFileAPIModel.Target>(JsonReader.ParseDocument(File.ReadAllText(Path.Combine(reply, t.jsonFile))), true)).ToArray();
        return codeModel;
    }

    [Fact]
    public void TheFileApiCodeModelBecomesTargetsWithTheirLinksAndSources()
    {
        // DoNotHide keeps every target, so both app and util appear.
        var model = ConfigureAndReadCodeModel().ToExtendedCodeModel(new GenerationOptions(CMakeBuildSubsystemSettings.RedundantTargetHideMode.DoNotHide, true));

        Assert.Equal(UsageKind.FileAPI, model.Status);
        Assert.Null(model.LoadError);
        var project = Assert.Single(model.Projects);
        Assert.Equal("demo", project.Name);
        // Sorted by name.
        Assert.Equal(new[] { "app", "util" }, project.Targets.Select(t => t.RawModel.name).ToArray());

        var app = project.Targets[0];
        var util = project.Targets[1];
        Assert.Equal("EXECUTABLE", app.RawModel.type);
        Assert.Equal("STATIC_LIBRARY", util.RawModel.type);
        Assert.EndsWith("/lib", util.BuildDirectory);
        Assert.Equal(util.FullPath, util.Outputs.Outputs[0].File.FullText);

        // The link fragment naming the library's output resolves to the library target.
        var reference = Assert.Single(app.Links.Dependencies);
        // The dependency points to the util target object itself and back to app as its owner;
        // util has no link dependencies of its own.
        Assert.Same(util, reference.Target);
        Assert.Same(app, reference.Owner);
        Assert.False(reference.IsImplicit);
        Assert.Empty(util.Links.Dependencies);

        Assert.Equal(new[] { "main.c" }, app.SourceFilePaths.Select(f => Path.GetFileName(f.FullPath)).ToArray());
        Assert.Equal(new[] { "util.c" }, util.SourceFilePaths.Select(f => Path.GetFileName(f.FullPath)).ToArray());
        Assert.Equal("C", util.BuildData.CompileGroups.Single().Group.language);

        // The statement that defines the target is found through the backtrace graph.
        Assert.Equal("add_library", util.BacktraceEntries[0].StatementName);
        // Backslashes are turned into slashes so the check also holds on Windows.
        Assert.EndsWith("lib/CMakeLists.txt", util.BacktraceEntries[0].RawFilePath.Replace('\\', '/'));
    }

    /// <summary>
    /// The file-API client writes its queries into the build directory, runs the configure
    /// command there and hands the reply to the loader, which raises it as a code model with the
    /// CMake files, the cache and the toolchain that the cache's compiler belongs to.
    /// </summary>
    [Fact]
    public void TheFileApiClientConfiguresAndTheLoaderRaisesTheCodeModel()
    {
        string src = WriteProject(), build = Path.Combine(_Dir, "build");
        Directory.CreateDirectory(build);
        // APP_ROOT is passed as a cache entry with forward slashes; the cache's root encoder uses
        // it below.
        var cmake = new ZalmeZa.Commands.CommandLineAction { Command = "cmake", Arguments = "-G Ninja -DCMAKE_BUILD_TYPE=Debug \"-DAPP_ROOT=" + src.Replace('\\', '/') + "\" \"" + src + "\"", WorkingDirectory = build };
        var regexes = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.CMake;

        using (var context = new PathSegments(new VisualGDBProjectSettings2(), null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        using (var runner = CommandRunner2.CreateLocal())
        {
            // The loader keeps its cache under the test folder. The two handlers store the last
            // model or error for the checks that follow.
            var loader = new CMakeReplyLoader(Path.Combine(_Dir, "cache"), new GenerationOptions(CMakeBuildSubsystemSettings.RedundantTargetHideMode.DoNotHide, true), context, null, regexes);
            CodeModelResult result = null;
            StatusEventArgs error = null;
            loader.CodeModelLoaded += (s, e) => result = e;
            loader.ErrorRaised += (s, e) => error = e;

            // The client runs the configure command through the launcher in the build folder and
            // passes the reply to the loader; "load 1" comes back as the result's Context.
            using (var client = new CMakeClient2(new ToolLauncher(runner, cmake, build), loader, null, false, null))
                client.BeginQuery(null, true, "load 1");

            Assert.True(error == null, error?.Exception?.ToString());
            Assert.True(File.Exists(Path.Combine(build, ".cmake", "api", "v1", "query", "codemodel-v2")));
            Assert.Equal("load 1", result.Context);
            Assert.Equal(new[] { "app", "util" }, result.Model.Projects.Single().Targets.Select(t => t.RawModel.name).ToArray());
            Assert.Contains(result.Files.Inputs, i => i.path.Replace('\\', '/').EndsWith("src/lib/CMakeLists.txt"));
            // The entry set by -DCMAKE_BUILD_TYPE=Debug is part of the result's cache.
            Assert.Equal("Debug", result.Cache.entries.Single(e => e.name == "CMAKE_BUILD_TYPE").value);
            // The toolchain is found from the compiler that the cache names (/usr/bin/cc here) as
            // the prefix of its gcc.
            Assert.Equal("/usr/bin/gcc", result.Toolchain.FormatToolName("gcc"));

            // The project's cache: entries by key, ${NAME} expanded, paths under a *_ROOT entry made portable.
            IArtifactSource cache = new CMakeCache(result.Cache);
            // The two key parts together name CMAKE_BUILD_TYPE, whose value is Debug.
            Assert.Equal("Debug", KeyNameExtensions.ComposeKey(cache, "CMAKE_BUILD", "TYPE"));
            // A known variable is expanded and an unset one is left as written.
            Assert.Equal("Debug/${UNSET}", cache.Expand("${CMAKE_BUILD_TYPE}/${UNSET}"));
            // A path under the APP_ROOT value is encoded as ${APP_ROOT}/lib/util.c; a path outside
            // every *_ROOT entry gives null.
            Assert.Equal("${APP_ROOT}/lib/util.c", cache.RootEncoder.Encode(Path.Combine(src, "lib", "util.c")));
            Assert.Null(cache.RootEncoder.Encode(Path.Combine(_Dir, "other.c")));
        }
    }

    /// <summary>
    /// The server side of the CMake server protocol (cmake -E server, which CMake 3.20 dropped):
    /// a hello, then a reply to each request, with progress and a message during configure; an
    /// error for compute once FailCompute is set.
    /// </summary>
    class ScriptedCMakeServer : ConnectionBase
    {
        /// <summary>
        /// Framed lines waiting for the client. Send adds to this queue and ReadLine takes from it,
        /// both under its lock.
        /// </summary>
        readonly Queue<string> _Lines = new Queue<string>();
        /// <summary>
        /// Lines of the request being received, from the start marker up to the end marker.
        /// </summary>
        readonly List<string> _Request = new List<string>();
        /// <summary>
        /// Each completed request in compact JSON, in arrival order; the test reads the handshake
        /// at index 0 and configure at index 1.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// When set, a compute request gets an error reply instead of a plain reply.
        /// </summary>
        public bool FailCompute;

        public event CMakeOutputHandler OutputReceived;
        public event Action<Exception> ErrorOccurred;

        /// <summary>
        /// Frames one JSON message between the start and end marker lines and enqueues all three
        /// under one lock, so a reader never sees a partial frame; PulseAll wakes a ReadLine
        /// waiting for lines.
        /// </summary>
        void Send(string json)
        {
            lock (_Lines)
            {
                foreach (var line in new[] { "[== \"CMake Server\" ==[", json, "]== \"CMake Server\" ==]" })
                    _Lines.Enqueue(line);
                Monitor.PulseAll(_Lines);
            }
        }

        /// <summary>
        /// The hello lists protocol versions 1.0 and 1.2; the test expects the client to pick minor
        /// 2.
        /// </summary>
        public void Connect() => Send("{\"type\":\"hello\",\"supportedProtocolVersions\":[{\"major\":1,\"minor\":0},{\"major\":1,\"minor\":2}]}");

        /// <summary>
        /// Blocks until a line is queued; the loop checks the count again after every wake-up
        /// before dequeuing.
        /// </summary>
        public string ReadLine()
        {
            lock (_Lines)
            {
                while (_Lines.Count == 0)
                    Monitor.Wait(_Lines);
                return _Lines.Dequeue();
            }
        }

        /// <summary>
        /// Collects lines until one starts with the end marker, then handles the request at index
        /// 1, which must be the whole JSON on the single line after the start marker.
        /// </summary>
        public void SendLine(string msg)
        {
            _Request.Add(msg);
            if (!msg.StartsWith("]=="))
                return;
            var request = (ZalmeZa.FileFormats.JSONObject.Dictionary)JsonReader.ParseDocument(_Request[1]);
            _Request.Clear();
            Requests.Add(request.Format(ZalmeZa.FileFormats.JSONObject.FormatFlags.SuppressWhitespaces));
            string type = request.TryGetString("type");
            // Every response echoes the request's type as inReplyTo and its cookie, and closes the
            // object. For a configure request with cookie c the tail is
            // ,"inReplyTo":"configure","cookie":"c"}.
            string tail = ",\"inReplyTo\":\"" + type + "\",\"cookie\":\"" + request.TryGetString("cookie") + "\"}";
            // Configure first gets a progress of 5 within 0 to 10 and a message. It then falls
            // through the separate if chain below to the plain reply.
            if (type == "configure")
            {
                Send("{\"type\":\"progress\",\"progressMessage\":\"Configuring\",\"progressMinimum\":0,\"progressMaximum\":10,\"progressCurrent\":5" + tail);
                Send("{\"type\":\"message\",\"message\":\"-- Configuring done\"" + tail);
            }
            // The code model, inputs and cache requests get fixed replies. These are one Debug
            // configuration with a demo project whose target app is built from main.c, one
            // CMakeLists.txt input and one CMAKE_BUILD_TYPE entry.
            if (type == "codemodel")
                Send("{\"type\":\"reply\",\"configurations\":[{\"name\":\"Debug\",\"projects\":[{\"name\":\"demo\",\"sourceDirectory\":\"/src\",\"buildDirectory\":\"/b\",\"targets\":[{\"name\":\"app\",\"fullName\":\"app\",\"type\":\"EXECUTABLE\",\"sourceDirectory\":\"/src\",\"buildDirectory\":\"/b\",\"artifacts\":[\"/b/app\"],\"fileGroups\":[{\"language\":\"C\",\"sources\":[\"main.c\"]}]}]}]}]" + tail);
            else if (type == "cmakeInputs")
                Send("{\"type\":\"reply\",\"sourceDirectory\":\"/src\",\"buildDirectory\":\"/b\",\"buildFiles\":[{\"isCMake\":false,\"isTemporary\":false,\"sources\":[\"CMakeLists.txt\"]}]" + tail);
            else if (type == "cache")
                Send("{\"type\":\"reply\",\"cache\":[{\"key\":\"CMAKE_BUILD_TYPE\",\"type\":\"STRING\",\"value\":\"Debug\"}]" + tail);
            else if (type == "compute" && FailCompute)
                Send("{\"type\":\"error\",\"errorMessage\":\"Generator failed\"" + tail);
            else
                Send("{\"type\":\"reply\"" + tail);
        }

        public void Shutdown() { }

        public void Dispose() { }
    }

    /// <summary>
    /// A CMake without a file-API reply is configured in server mode: the client shakes hands with
    /// the newest 1.x protocol, configures with the -D arguments, reports progress and messages,
    /// and the reply loader raises the code model, the CMake files and the cache and keeps them
    /// for the next load; an error reply is reported, not taken for an old CMake.
    /// </summary>
    [Fact]
    public void TheServerModeClientConfiguresAndTheLoaderKeepsTheCodeModel()
    {
        using (var context = new PathSegments(new VisualGDBProjectSettings2(), null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        {
            var loader = new CMakeReplyLoader(Path.Combine(_Dir, "cache"), new GenerationOptions(CMakeBuildSubsystemSettings.RedundantTargetHideMode.DoNotHide, true), context, null, VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.CMake);
            CodeModelResult result = null;
            StatusEventArgs error = null;
            loader.CodeModelLoaded += (s, e) => result = e;
            loader.ErrorRaised += (s, e) => error = e;
            var server = new ScriptedCMakeServer();
            // Source and build folders, -D cache arguments that are passed on in the configure
            // request, and the generator.
            var options = new CMakeServerClient.Options { SourceDirectory = "/src", BuildDirectory = "/b", CacheArguments = new[] { "-DA=1" }, Generator = "Ninja" };
            using (var client = new CMakeServerClient(server, options, false, loader))
            {
                var output = new List<string>();
                var status = new List<StatusEventArgs>();
                client.OutputReceived += (line, isError, action) => output.Add(line);
                client.StatusChanged += (s, e) => status.Add(e);

                client.BeginQuery(null, true, "load 1");

                Assert.True(error == null, error?.Exception?.ToString());
                // Requests[0] is the handshake, which must name minor version 2; Requests[1] is
                // configure and carries the cache arguments.
                Assert.Contains("\"minor\":2", server.Requests[0]);
                Assert.Contains("\"cacheArguments\":[\"-DA=1\"]", server.Requests[1]);
                Assert.Equal("load 1", result.Context);
                Assert.Equal("app", result.Model.Projects.Single().Targets.Single().RawModel.name);
                Assert.Equal("Debug", result.Cache.entries.Single().value);
                Assert.Contains("-- Configuring done", output);
                // The progress message's current and maximum values come through as Progress 5 of
                // ProgressTotal 10.
                Assert.Contains(status, e => e.ProgressText == "Configuring" && e.Progress == 5 && e.ProgressTotal == 10);
                Assert.True(status.Last().Finished);
                // The loader kept the code model from this load and returns it on request.
                Assert.Equal("app", loader.TryLoadCachedCodeModel(null).Model.Projects.Single().Targets.Single().RawModel.name);

                server.FailCompute = true;
                // This query fails at compute; the error message comes from the server's reply.
                client.BeginQuery(null, true, null);
                Assert.Equal("Generator failed", error.Exception.Message);
                Assert.False(error.IsCritical);
            }
        }
    }

    [Fact]
    public void CMakeBuildSettingsSurviveTheProjectFile()
    {
        string file = Path.Combine(_Dir, "demo.vgdbsettings");
        // Fills settings at several nesting levels, saves them to a file and loads them back into
        // a separate object to check each level.
        var settings = new VisualGDBProjectSettings2(file)
        {
            Build = new CMakeBuildSubsystemSettings
            {
                ConfigurationType = CMakeBuildSubsystemSettings.CMakeBuildType.RelWithDebInfo,
                BinaryDirectory = "build/$(ConfigurationName)",
                CMakeMakefileType = "Ninja",
                ToolchainID = new ToolchainKey("test.gcc", "1.0"),
                ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings
                {
                    ProjectGUID = Guid.NewGuid(),
                    ProjectItemSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings { GroupSourcesByTypes = true, RedundantTargetMode = CMakeBuildSubsystemSettings.RedundantTargetHideMode.HideOuterProjectTargets },
                    TargetSpecificSettings = new[]
                    {
                        new CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings
                        {
                            TargetID = "app",
                            Debug = new CMakeBuildSubsystemSettings.CMakeTargetDebugSettings { Arguments = "--verbose" },
                            RootVirtualSourceFolder = new VirtualSourceFolder { Name = "root", Files = { "a.c" } },
                        },
                    },
                    NRFConnectExtension = new CMakeBuildSubsystemSettings.NRFConnectSettings { SDKVersion = "2.5.0" },
                },
            },
        };
        settings.SaveOrThrow();

        var loaded = (CMakeBuildSubsystemSettings)VisualGDBProjectSettings2.Load(file).Build;

        // IsNinja is derived from the saved generator name Ninja.
        Assert.True(loaded.IsNinja);
        Assert.Equal(CMakeBuildSubsystemSettings.CMakeBuildType.RelWithDebInfo, loaded.ConfigurationType);
        Assert.Equal("test.gcc", loaded.ToolchainID.ID);
        var mode = loaded.ProjectModeSettings;
        Assert.Equal(((CMakeBuildSubsystemSettings)settings.Build).ProjectModeSettings.ProjectGUID, mode.ProjectGUID);
        Assert.Equal(((CMakeBuildSubsystemSettings)settings.Build).ProjectModeSettings.ProjectItemSettings, mode.ProjectItemSettings);
        var target = Assert.Single(mode.TargetSpecificSettings);
        Assert.Equal("--verbose", target.Debug.Arguments);
        Assert.Equal(new[] { "a.c" }, target.RootVirtualSourceFolder.Files);
        // The SDK extension is the effective one.
        Assert.Equal("2.5.0", Assert.IsType<CMakeBuildSubsystemSettings.NRFConnectSettings>(mode.EffectiveExtension).SDKVersion);
    }

    [Fact]
    public void SourcePathsMapBetweenTheLocalAndTheTargetSideThroughTheProjectAndToolchainMappings()
    {
        // Holds the ProjectDir value that $(ProjectDir) in the local directories expands to.
        var env = new BuildLogSink();
        env.SetVariableValue("ProjectDir", "C:\\Projects\\App");
        var project = new VisualGDBProjectHelpers.SourceDirMapping();
        project.Directories.Add(new VisualGDBProjectHelpers.SourceDirMappingEntry { LocalDir = "$(ProjectDir)", RemoteDir = "/home/user/App" });
        project.Directories.Add(new VisualGDBProjectHelpers.SourceDirMappingEntry { LocalDir = "$(ProjectDir)\\lib", RemoteDir = "/opt/lib" });
        var toolchain = new VisualGDBProjectHelpers.SourceDirMapping { PathStyle = VisualGDBProjectHelpers.GDBPathStyle.RemoteUnix };
        // The combined mapping takes its path style from the toolchain mapping passed as the base.
        var mapping = project.CombineWithBase(toolchain);

        Assert.Equal(VisualGDBProjectHelpers.GDBPathStyle.RemoteUnix, mapping.PathStyle);
        // The local prefix matches regardless of letter case, and the rest of the path is appended
        // with forward slashes.
        Assert.Equal("/home/user/App/src/main.cpp", mapping.LocalSourcePathToGDBSourcePath("c:\\projects\\app\\src\\main.cpp", env, true));
        // The longest local directory that holds the path wins.
        Assert.Equal("/opt/lib/x.c", mapping.LocalSourcePathToGDBSourcePath("C:\\Projects\\App\\lib\\x.c", env, true));
        Assert.Null(mapping.LocalSourcePathToGDBSourcePath("D:\\Other\\y.c", env, false));
        // The reverse direction joins the local directory with the rest of the remote path using
        // the platform separator.
        Assert.Equal(Path.Combine("C:\\Projects\\App", "src" + Path.DirectorySeparatorChar + "main.cpp"), mapping.GDBSourcePathToLocalSourcePath("/home/user/App/src/main.cpp", env, true, false));
        // Remote paths tell names apart by case; an unmapped remote path has no local file.
        Assert.Null(mapping.GDBSourcePathToLocalSourcePath("/home/user/APP/src/main.cpp", env, true, false));

        // With no directories and the single-letter-folder style, the flag decides the result:
        // true gives null, while false turns C:\work\a.c into /c/work/a.c.
        var mingw = new VisualGDBProjectHelpers.SourceDirMapping { PathStyle = VisualGDBProjectHelpers.GDBPathStyle.MinGWSingleLetterFolder };
        Assert.Null(mingw.LocalSourcePathToGDBSourcePath("C:\\work\\a.c", env, true));
        Assert.Equal("/c/work/a.c", mingw.LocalSourcePathToGDBSourcePath("C:\\work\\a.c", env, false));
        // Going back to a local path, the drive letter comes back lower case with forward slashes.
        Assert.Equal("c:/work/a.c", mingw.GDBSourcePathToLocalSourcePath("/c/work/a.c", env, false, false));
    }

    public class Sizes
    {
        /// <summary>
        /// 5000000000 is above Int32.MaxValue (2147483647), so the round trip only passes if the
        /// value is kept as a 64-bit number.
        /// </summary>
        public long Size;
        /// <summary>
        /// 0.25 is exact in binary, so the round trip can be compared with plain equality.
        /// </summary>
        public double Ratio;
    }

    [Fact]
    public void LongAndDoubleFieldsAreSerializedAsNumbers()
    {
        var read = JsonSerialization.Deserialize<Sizes>(JsonReader.ParseDocument(JsonSerialization.Serialize(new Sizes { Size = 5000000000, Ratio = 0.25 })));
        Assert.Equal(5000000000, read.Size);
        Assert.Equal(0.25, read.Ratio);
    }

    public class Flags
    {
        public bool Enabled;
    }

    [Fact]
    public void BoolFieldsAreSerializedAsTrueOrFalse()
    {
        // The flag survives a serialize, parse and deserialize round trip as true.
        Assert.True(JsonSerialization.Deserialize<Flags>(JsonReader.ParseDocument(JsonSerialization.Serialize(new Flags { Enabled = true }))).Enabled);
    }
}
