using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dravidor.Build.Tasks;
using FenteRel;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using VisualGDB;
using Xunit;

/// <summary>
/// Runs the MSBuild tasks of part 013 as MSBuild does: in the project's directory, with the
/// parameters set from items and metadata, logging to the build engine. The .NET MSBuild of this
/// machine runs a .NET Framework task assembly only in a task host that Linux does not have, and the
/// MSBuild engine package calls Windows functions, so the tests stand in for the engine.
/// </summary>
public class MSBuildTasksTests : IDisposable
{
    class BuildEngine : IBuildEngine
    {
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> Messages = new List<string>();

        public bool ContinueOnError => false;
        public int LineNumberOfTaskNode => 0;
        public int ColumnNumberOfTaskNode => 0;
        public string ProjectFileOfTaskNode => "Project.vcxproj";
        public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) => throw new NotSupportedException();
        public void LogCustomEvent(CustomBuildEventArgs e) => Messages.Add(e.Message);
        public void LogErrorEvent(BuildErrorEventArgs e) => Errors.Add(e.Message);
        public void LogMessageEvent(BuildMessageEventArgs e) => Messages.Add(e.Message);
        public void LogWarningEvent(BuildWarningEventArgs e) => Warnings.Add(e.Message);
    }

    const string Prefix = "x86_64-linux-gnu-";

    const string LinkRules = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Rule Name=""Link"" SwitchPrefix=""-"" xmlns=""http://schemas.microsoft.com/build/2009/properties"">
  <Rule.DataSource><DataSource Persistence=""ProjectFile"" ItemType=""Link"" /></Rule.DataSource>
  <StringProperty Name=""OutputFile"" Switch=""o "" Subtype=""file"" />
  <StringListProperty Name=""AdditionalLibraryNames"" Switch=""l"" />
</Rule>";

    const string CompileRules = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Rule Name=""GNUConfiguration"" SwitchPrefix=""-"" xmlns=""http://schemas.microsoft.com/build/2009/properties"">
  <Rule.DataSource><DataSource Persistence=""ProjectFile"" ItemType=""ClCompile"" /></Rule.DataSource>
  <StringListProperty Name=""AdditionalIncludeDirectories"" Switch=""I"" Subtype=""folder"" />
  <StringListProperty Name=""PreprocessorDefinitions"" Switch=""D"" />
  <EnumProperty Name=""Optimization""><EnumValue Name=""O0"" Switch=""O0"" /><EnumValue Name=""O2"" Switch=""O2"" /></EnumProperty>
  <BoolProperty Name=""GenerateDebugInformation"" Switch=""g"" />
</Rule>";

    readonly string _OldDirectory = Environment.CurrentDirectory;
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "msbuildtasks-" + Path.GetRandomFileName());
    readonly string _SettingsFile;
    readonly BuildEngine _Engine = new BuildEngine();

    public MSBuildTasksTests()
    {
        Directory.CreateDirectory(_Dir);
        Environment.CurrentDirectory = _Dir;
        _SettingsFile = Path.Combine(_Dir, "Project-Debug.vgdbsettings");
        new VisualGDBProjectSettings2 { ConfigurationName = "Debug" }.SaveAsOrThrow(_SettingsFile, true);
        File.WriteAllText(Path.Combine(_Dir, "link.xml"), LinkRules);
        File.WriteAllText(Path.Combine(_Dir, "compile.xml"), CompileRules);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _OldDirectory;
        try { Directory.Delete(_Dir, true); } catch { }
    }

    static TaskItem Item(string spec, params string[] metadata)
    {
        var item = new TaskItem(spec);
        for (int i = 0; i < metadata.Length; i += 2)
            item.SetMetadata(metadata[i], metadata[i + 1]);
        return item;
    }

    static string Run(string exe, string args, out int exitCode)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            exitCode = p.ExitCode;
            return output;
        }
    }

    string CompileSource(string name, string text)
    {
        File.WriteAllText(Path.Combine(_Dir, name + ".c"), text);
        string obj = Path.Combine(_Dir, name + ".o");
        Run("gcc", "-c -o " + obj + " " + Path.Combine(_Dir, name + ".c"), out int exitCode);
        Assert.Equal(0, exitCode);
        return obj;
    }

    bool InitializeContext()
    {
        return new InitializeBuiltProjectContext
        {
            BuildEngine = _Engine,
            VisualGDBSettingsFile = _SettingsFile,
            TargetPath = Path.Combine(_Dir, "app"),
            ReferencedProjectOutputs = new ITaskItem[0],
        }.Execute();
    }

    GCCLink CreateLink(string[] objects, string libraries = "", string options = "", string database = null)
    {
        return new GCCLink
        {
            BuildEngine = _Engine,
            ToolPath = "/usr/bin",
            ToolchainPrefix = Prefix,
            CC = "gcc",
            CXX = "g++",
            VisualGDBSettingsFile = _SettingsFile,
            TargetPath = Path.Combine(_Dir, "app"),
            CommandLineSwitchDefinitionFiles = Path.Combine(_Dir, "link.xml"),
            FastUpToDateCheckDatabaseFile = database,
            ImplicitLinkerScripts = new ITaskItem[0],
            Sources = objects.Select(o => Item(o, "OutputFile", Path.Combine(_Dir, "app"), "AdditionalLibraryNames", libraries, "AdditionalOptions", options)).ToArray(),
        };
    }

    GenericGNUTool CreateArchiver(string[] objects)
    {
        // The tasks name a local tool <prefix><name>.exe, as the toolchains of the build machine do.
        string toolDir = Path.Combine(_Dir, "toolchain");
        Directory.CreateDirectory(toolDir);
        string ar = Path.Combine(toolDir, Prefix + "ar.exe");
        if (!File.Exists(ar))
            Run("ln", "-s /usr/bin/" + Prefix + "ar " + ar, out _);

        return new GenericGNUTool
        {
            BuildEngine = _Engine,
            ToolPath = toolDir,
            ToolchainPrefix = Prefix,
            ToolExeNameBase = "ar",
            VisualGDBSettingsFile = _SettingsFile,
            TargetPath = Path.Combine(_Dir, "libutil.a"),
            Sources = objects.Select(o => (ITaskItem)new TaskItem(o)).ToArray(),
            PrimaryOutput = Path.Combine(_Dir, "libutil.a"),
            CommandFormat = "rcs $@ $^",
            ResponseFileTag = "ar",
        };
    }

    [Fact]
    public void ResourceHeaderDeclaresEachEmbeddedFile()
    {
        File.WriteAllText(Path.Combine(_Dir, "logo.png"), "png");
        File.WriteAllText(Path.Combine(_Dir, "font-8x8.bin"), "bin");
        string header = Path.Combine(_Dir, "gen", "resources.h");

        var task = new GenerateResourceHeader { BuildEngine = _Engine, OutputFile = header, Sources = new ITaskItem[] { new TaskItem("logo.png"), new TaskItem("font-8x8.bin") } };

        Assert.True(task.Execute());
        string text = File.ReadAllText(header);
        Assert.Contains("extern const char _binary_logo_png_start[];", text);
        Assert.Contains("extern const char _binary_logo_png_end[];", text);
        Assert.Contains("extern const char _binary_font_8x8_bin_start[];", text);
    }

    [Fact]
    public void ResourceHeaderNewerThanItsSourcesIsLeftAsItIs()
    {
        File.WriteAllText(Path.Combine(_Dir, "logo.png"), "png");
        File.WriteAllText(Path.Combine(_Dir, "resources.h"), "// kept");
        File.SetLastWriteTime(Path.Combine(_Dir, "logo.png"), DateTime.Now.AddMinutes(-5));

        var task = new GenerateResourceHeader { BuildEngine = _Engine, OutputFile = "resources.h", Sources = new ITaskItem[] { new TaskItem("logo.png") } };

        Assert.True(task.Execute());
        Assert.Equal("// kept", File.ReadAllText(Path.Combine(_Dir, "resources.h")));

        File.SetLastWriteTime(Path.Combine(_Dir, "logo.png"), DateTime.Now.AddMinutes(5));
        Assert.True(task.Execute());
        Assert.Contains("_binary_logo_png_start", File.ReadAllText(Path.Combine(_Dir, "resources.h")));
    }

    [Fact]
    public void GCCLinkLinksTheObjectsWithTheToolchainsDriver()
    {
        string obj = CompileSource("main", "#include <stdio.h>\n#include <math.h>\nint main(int c, char **v) { printf(\"linked %d\\n\", (int)sqrt(c * 16.0)); return 0; }\n");
        Assert.True(InitializeContext());

        var link = CreateLink(new[] { obj }, "m");
        Assert.True(link.Execute(), string.Join("\n", _Engine.Errors));

        Assert.Equal("-o app  main.o -lm", File.ReadAllText(Path.Combine(_Dir, "app.link.rsp")).Trim());
        Assert.Contains("Linking app...", _Engine.Messages);
        Assert.Equal("linked 4\n", Run(Path.Combine(_Dir, "app"), "", out int exitCode));
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void GCCLinkRelinksOnlyWhenTheFlagsOrAnInputChange()
    {
        string obj = CompileSource("main", "int main() { return 0; }\n");
        Assert.True(InitializeContext());
        string app = Path.Combine(_Dir, "app");

        Assert.True(CreateLink(new[] { obj }).Execute());
        var linked = DateTime.Now.AddMinutes(-10);
        File.SetLastWriteTime(app, linked);
        File.SetLastWriteTime(obj, linked.AddMinutes(-1));

        Assert.True(CreateLink(new[] { obj }).Execute());
        Assert.Equal(linked, File.GetLastWriteTime(app));

        Assert.True(CreateLink(new[] { obj }, options: "-s").Execute());
        Assert.NotEqual(linked, File.GetLastWriteTime(app));
        Assert.Contains("-s", File.ReadAllText(Path.Combine(_Dir, "app.link.rsp")));

        File.SetLastWriteTime(app, linked);
        File.SetLastWriteTime(obj, linked.AddMinutes(1));
        Assert.True(CreateLink(new[] { obj }, options: "-s").Execute());
        Assert.NotEqual(linked, File.GetLastWriteTime(app));
    }

    [Fact]
    public void LinkerErrorsReachTheBuildLogAsErrors()
    {
        string obj = CompileSource("main", "void missing_function(void);\nint main() { missing_function(); return 0; }\n");
        Assert.True(InitializeContext());

        Assert.False(CreateLink(new[] { obj }).Execute());

        Assert.Contains(_Engine.Errors, e => e.Contains("undefined reference to `missing_function'"));
        Assert.False(File.Exists(Path.Combine(_Dir, "app")));
    }

    [Fact]
    public void TheUpToDateDatabaseHoldsTheExtraDependenciesAndTheLink()
    {
        string obj = CompileSource("main", "int main() { return 0; }\n");
        string database = Path.Combine(_Dir, "Debug", "Project.vgdbdeps");
        Assert.True(new InitializeFastUpToDateCheckFile
        {
            BuildEngine = _Engine,
            FastUpToDateCheckDatabaseFile = database,
            ExtraDependencies = new[] { _SettingsFile, Path.Combine(_Dir, "missing.h"), "" },
        }.Execute());

        var initial = new FastDependencyDatabase(database);
        Assert.True(initial.IsValid);
        Assert.Equal(new[] { _SettingsFile }, initial.AllData.Select(kv => kv.Key));

        Assert.True(InitializeContext());
        Assert.True(CreateLink(new[] { obj }, database: database).Execute());

        // What the fast up-to-date check of part 001 reads back.
        var db = new FastDependencyDatabase(database);
        Assert.True(db.IsValid);
        Assert.Equal(FastDependencyDatabase.DependencyRecordSource.Linker, db.PresentSourcesAndFlags);
        var records = db.AllData.ToDictionary(kv => kv.Key, kv => kv.Value);
        Assert.Equal(new[] { _SettingsFile, Path.Combine(_Dir, "app"), obj }.OrderBy(p => p), records.Keys.OrderBy(p => p));
        foreach (var kv in records)
            Assert.Equal(File.GetLastWriteTime(kv.Key), kv.Value);
    }

    [Fact]
    public void GenericGNUToolRunsItsCommandTemplateOverTheSources()
    {
        string a = CompileSource("a", "int a(void) { return 1; }\n");
        string b = CompileSource("b", "int b(void) { return 2; }\n");
        Assert.True(InitializeContext());

        Assert.True(CreateArchiver(new[] { a, b }).Execute(), string.Join("\n", _Engine.Errors));

        Assert.Equal("rcs libutil.a " + a + " " + b, File.ReadAllText(Path.Combine(_Dir, "libutil.ar.rsp")));
        Assert.Equal("a.o\nb.o\n", Run("/usr/bin/" + Prefix + "ar", "t " + Path.Combine(_Dir, "libutil.a"), out int exitCode));
    }

    [Fact]
    public void GenericGNUToolNeedsAnOutputForEachSourceWhenRepeated()
    {
        Assert.True(InitializeContext());
        var tool = CreateArchiver(new[] { "a.o", "b.o" });
        tool.RepeatForEachSource = true;
        tool.PrimaryOutput = "a.a";

        Assert.False(tool.Execute());
        Assert.Contains("Mismatching lengths of source/output lists", _Engine.Errors);
    }

    [Fact]
    public void TheLocalBuildScriptGetsEachCommandOfTheBuild()
    {
        string obj = CompileSource("a", "int a(void) { return 1; }\n");
        string script = Path.Combine(_Dir, "build.bat");
        Assert.True(new InitializeLocalBuildScript { BuildEngine = _Engine, LocalBuildScript = script }.Execute());
        Assert.True(InitializeContext());

        var tool = CreateArchiver(new[] { obj });
        tool.LocalBuildScript = script;
        Assert.True(tool.Execute());

        var lines = File.ReadAllLines(script);
        Assert.Equal("@echo off", lines[0]);
        Assert.Equal(Path.Combine(_Dir, "toolchain", Prefix + "ar.exe") + " @libutil.ar.rsp || exit 1", lines.Last());
    }

    [Fact]
    public void ObjectDirectoriesAreListedOncePerFolder()
    {
        var task = new LocateAllObjectDirectories
        {
            BuildEngine = _Engine,
            Sources = new ITaskItem[]
            {
                Item("a.c", "ObjectFileName", "obj/a.o"),
                Item("sub/b.c", "ObjectFileName", "obj/sub/b.o"),
                Item("c.c", "ObjectFileName", "obj/c.o"),
                Item("d.c", "ObjectFileName", Path.Combine(_Dir, "out", "d.o")),
            },
        };

        Assert.True(task.Execute());
        Assert.Equal(new[] { "obj", "obj/sub", "out" }, task.ObjectDirectories.Select(d => d.ItemSpec).OrderBy(d => d));
    }

    [Fact]
    public void ExpandedCommandLinesCarryEveryFlagOfTheSource()
    {
        var source = Item("main.c", "AdditionalIncludeDirectories", "inc;;/usr/include/extra", "PreprocessorDefinitions", "FOO=1;BAR",
            "Optimization", "O2", "GenerateDebugInformation", "true", "AdditionalOptions", "-Wall -Wextra");
        var task = new ExpandCompilerCommandLines
        {
            BuildEngine = _Engine,
            Sources = new ITaskItem[] { source },
            CommandLineSwitchDefinitionFiles = Path.Combine(_Dir, "compile.xml"),
            VisualGDBSettingsFile = _SettingsFile,
            ExtraClangSenseOptions = new[] { "-std=gnu11" },
        };

        Assert.True(task.Execute());
        Assert.Equal("-I" + Path.Combine(_Dir, "inc") + ";-I/usr/include/extra;-DFOO=1;-DBAR;-O2;-g;-Wall;-Wextra;-std=gnu11", task.ExpandedItems.Single().GetMetadata("ExpandedCommandLine"));
    }
}
