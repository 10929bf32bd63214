using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The program as it starts: part 009's launcher run under Mono, one switch family each.
/// </summary>
public class LauncherTests
{
    /// <summary>
    /// Each run has a new, empty home folder: the program's first run on a new machine.
    /// </summary>
    static (int ExitCode, string Output) Run(string workingDirectory, params string[] args) => RunWithHome(CreateDirectory(), workingDirectory, args);

    /// <summary>
    /// With a home folder of its own, the run keeps its registry values (Mono keeps them under
    /// $HOME/.mono) and data away from the user's and from what other runs left.
    /// </summary>
    static (int ExitCode, string Output) RunWithHome(string home, string workingDirectory, params string[] args)
    {
        using (var process = Start(home, workingDirectory, args))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    static Process Start(string home, string workingDirectory, params string[] args)
    {
        string launcher = Path.Combine(Path.GetDirectoryName(typeof(LauncherTests).Assembly.Location), "Launcher.exe");
        var info = new ProcessStartInfo("mono", "\"" + launcher + "\" " + string.Join(" ", args))
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        };
        info.EnvironmentVariables["HOME"] = home;
        // The data folder then follows HOME too, not a folder another test has set for itself.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return Process.Start(info);
    }

    static string CreateDirectory()
    {
        string dir = Path.Combine(Path.GetTempPath(), "launcher-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void WithNoArgumentsItPrintsUsageAndFails()
    {
        var (exitCode, output) = Run(CreateDirectory());
        Assert.Equal(1, exitCode);
        Assert.Contains("Usage: Launcher.exe [/build | /rebuild | /clean] <file.vgdbsettings>", output);
    }

    [Fact]
    public void ResourceHeaderSwitchWritesTheSymbols()
    {
        string dir = CreateDirectory();
        var (exitCode, _) = Run(dir, "/resourcehdr", "res.h", "IDI_MAIN;IDS_TITLE");
        Assert.Equal(0, exitCode);
        string header = File.ReadAllText(Path.Combine(dir, "res.h"));
        Assert.Contains("IDI_MAIN", header);
        Assert.Contains("IDS_TITLE", header);
    }

    [Fact]
    public void ScanLogSwitchProfilesTheBuildLog()
    {
        string dir = CreateDirectory();
        File.WriteAllLines(Path.Combine(dir, "build.log"), new[] { "main.c:3:5: error: 'x' undeclared", "make: *** [all] Error 1" });
        var (exitCode, output) = Run(dir, "/scanlog", "build.log");
        Assert.Equal(0, exitCode);
        Assert.Contains("Scanned 2 lines", output);
    }

    [Fact]
    public void SettingsSchemaIsDumped()
    {
        string dir = CreateDirectory();
        var (exitCode, _) = Run(dir, "/dumpsettings:schema.xml");
        Assert.Equal(0, exitCode);
        Assert.True(new FileInfo(Path.Combine(dir, "schema.xml")).Length > 0);
    }

    [Fact]
    public void GuardedSwitchRefusesWithoutALicence()
    {
        var (exitCode, _) = Run(CreateDirectory(), "/teamsync");
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public void BuildSwitchBuildsAMakeProject()
    {
        string dir = CreateDirectory();
        string settingsFile = ProjectBuildTests.CreateMakeProject(dir, "int main() { return 0; }\n");
        var (exitCode, output) = Run(dir, "/build", "/config:Debug", Path.GetFileName(settingsFile));
        Assert.True(exitCode == 0, output);
        Assert.True(File.Exists(Path.Combine(dir, "Debug", "app")));
    }

    [Fact]
    public void ExpandToolchainFlagsProbesTheRegisteredGcc()
    {
        // KnownToolchains-Portable.xml beside the core finds gcc on PATH (/usr/bin/gcc gives /usr).
        string dir = CreateDirectory();
        File.WriteAllLines(Path.Combine(dir, "flags.txt"), new[] { "-DFOO=1" });

        var (exitCode, output) = Run(dir, "/ExpandToolchainFlags", "flags.txt", "/usr");
        Assert.True(exitCode == 0, output);
        var tokens = File.ReadAllLines(Path.Combine(dir, "ExpandedCFLAGS.txt")).Single().Split(';');
        Assert.Contains("-DFOO=1", tokens);
        Assert.Contains("-I/usr/include", tokens);
        Assert.Contains(tokens, t => t.StartsWith("-D__GNUC__="));
    }

    [Fact]
    public void LxssTestRunsUnameOverAndOverCountingTheRounds()
    {
        string dir = CreateDirectory();
        using (var process = Start(dir, dir, "/lxsstest"))
        {
            // The loop never ends by itself: the test stops it after its second round.
            try
            {
                var reader = process.StandardOutput;
                Assert.StartsWith("Linux ", reader.ReadLine());
                Assert.Equal("+[0]", reader.ReadLine());
                Assert.StartsWith("Linux ", reader.ReadLine());
                Assert.Equal("+[1]", reader.ReadLine());
            }
            finally
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    static void CreateTestProject(string dir)
    {
        File.WriteAllText(Path.Combine(dir, "tests.c"), "void test_Addition(void) { }\nint main(void) { return 0; }\n");
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o tests tests.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
        var settings = new VisualGDB.VisualGDBProjectSettings2
        {
            Debug = new VisualGDB.Backend.Subsystems.Debugging.LocalDebugSubsystemSettings
            {
                LaunchGDBSettings = new VisualGDBProjectHelpers.GDBLaunchParametersNewInstance { GDBExe = "gdb" },
            },
        };
        settings.SaveAsOrThrow(Path.Combine(dir, "tests.vgdbsettings"), true);
    }

    [Fact]
    public void TestSwitchesRefuseWithoutALicence()
    {
        string dir = CreateDirectory();
        CreateTestProject(dir);
        foreach (var mode in new[] { "/listtests", "/runtests" })
        {
            var (exitCode, output) = Run(dir, mode, "/targetpath:tests", "/output:report.xml", "tests.vgdbsettings");
            Assert.Equal(1, exitCode);
            Assert.Contains("Your edition does not support unit test frameworks (Custom)", output);
        }
        Assert.False(File.Exists(Path.Combine(dir, "report.xml")));
    }

    [Fact]
    public void TraceSwitchRunsTheProgramAndReportsTracepointErrors()
    {
        string dir = CreateDirectory();
        var (settingsFile, set) = TraceSessionTests.CreateTracedProject(dir);
        var (exitCode, output) = Run(dir, "/trace", "/traceconfig:" + set, Path.GetFileName(settingsFile));
        Assert.True(exitCode == 0, output);
        Assert.Contains("Stopped in", output);
        Assert.Contains("*** TRACEPOINT ERROR @nosuch.c:3: No source file named nosuch.c.***", output);
        Assert.DoesNotContain("TRACEPOINT ERROR @" + Path.Combine(dir, "prog.c") + ":5", output);
    }

    [Fact]
    public void SshKeySwitchDumpsTheStoredPublicKeys()
    {
        string home = CreateDirectory();
        var (_, output) = RunWithHome(home, home, "/dumpsshkey:first.pub");
        Assert.Contains("Dumped SSH public key to first.pub", output);
        var lines = File.ReadAllLines(Path.Combine(home, "first.pub"));
        Assert.StartsWith("ssh-dss AAAAB3NzaC1kc3M", lines[0]);
        Assert.StartsWith("ssh-rsa AAAAB3NzaC1yc2E", lines[1]);
        // The key pairs are made on first use and kept: a second dump gives the same keys.
        RunWithHome(home, home, "/dumpsshkey:second.pub");
        Assert.Equal(lines, File.ReadAllLines(Path.Combine(home, "second.pub")));
    }

    [Fact]
    public void SignatureSwitchPrintsTheMachineSignature()
    {
        var (exitCode, output) = Run(CreateDirectory(), "/si");
        Assert.Equal(0, exitCode);
        Assert.Matches("^[0-9A-F]{40}$", output.Trim());
        Assert.Equal(output, Run(CreateDirectory(), "/si").Output);
    }

    [Fact]
    public void BreakSwitchSignalsTheAgent()
    {
        var (exitCode, output) = Run(CreateDirectory(), "/break", "4242");
        Assert.Equal(0, exitCode);
        Assert.Contains("Sent a break request to VisualGDB Agent #4242", output);
    }

    [Fact]
    public void SetKeyStoresTheKeyButLicensesNothing()
    {
        string home = CreateDirectory();
        var (exitCode, output) = RunWithHome(home, home, "/setkey:00112233445566778899AABB");
        Assert.Equal(0, exitCode);
        Assert.Contains("Key updated", output);
        string values = Directory.GetFiles(Path.Combine(home, ".mono"), "values.xml", SearchOption.AllDirectories).Single();
        Assert.Contains("ABEiM0RVZneImaq7", File.ReadAllText(values));
        // Only a 12-byte key is stored.
        Assert.Equal(1, RunWithHome(home, home, "/setkey:0011").ExitCode);
        // The stored key is no licence: a guarded switch still refuses.
        Assert.Equal(1, RunWithHome(home, home, "/teamsync").ExitCode);
    }
}
