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

    /// <summary>
    /// A test program as the host test framework finds and runs it: test_* functions, the chosen
    /// tests named on its command line, its reports sent to the socket named in TEST_REPORT_PIPE.
    /// </summary>
    const string TestProgram = @"#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

static int report = -1;

static void send_packet(unsigned char *body, int len)
{
    unsigned char header = (unsigned char)len;
    write(report, &header, 1);
    write(report, body, len);
}

static int put_string(unsigned char *p, const char *s)
{
    uint32_t len = strlen(s);
    memcpy(p, &len, 4);
    memcpy(p + 4, s, len);
    return 4 + len;
}

static void report_started(const char *name)
{
    unsigned char body[200] = { 1 };
    /* Test number 0 and no address: the test is known by its name. */
    send_packet(body, 1 + 4 + 1 + 8 + put_string(body + 14, name));
}

static void report_failure(const char *summary)
{
    unsigned char body[200] = { 4, 1, 0, 0, 0, 1 };
    send_packet(body, 6 + put_string(body + 6, summary));
}

static void report_ended(void)
{
    unsigned char body[1] = { 2 };
    send_packet(body, 1);
}

void test_Addition(void)
{
    if (2 + 2 != 4)
        report_failure(""2 + 2 is not 4"");
}

void test_Subtraction(void)
{
    if (5 - 3 != 3)
        report_failure(""5 - 3 is not 3"");
}

static const struct { const char *name; void (*run)(void); } tests[] = {
    { ""Addition"", test_Addition },
    { ""Subtraction"", test_Subtraction },
};

int main(int argc, char **argv)
{
    struct sockaddr_un address = { AF_UNIX };
    strncpy(address.sun_path, getenv(""TEST_REPORT_PIPE""), sizeof(address.sun_path) - 1);
    report = socket(AF_UNIX, SOCK_STREAM, 0);
    if (connect(report, (struct sockaddr *)&address, sizeof(address)))
        return 1;
    for (int i = 1; i < argc; i++)
        for (unsigned j = 0; j < sizeof(tests) / sizeof(tests[0]); j++)
            if (!strcmp(argv[i], tests[j].name))
            {
                report_started(tests[j].name);
                tests[j].run();
                report_ended();
            }
    close(report);
    return 0;
}
";

    /// <summary>
    /// Builds the test program with its project and test container; returns the container.
    /// </summary>
    internal static string CreateTestProject(string dir)
    {
        File.WriteAllText(Path.Combine(dir, "tests.c"), TestProgram);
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
        string container = Path.Combine(dir, "tests.vgdbtestcontainer");
        BSPEngine.XmlTools.SaveObject(new VisualGDB.Backend.Subsystems.VisualGDBTestContainer
        {
            SettingsFile = Path.Combine(dir, "tests.vgdbsettings"),
            Target = new VisualGDB.Backend.Subsystems.UnitTestTargetInfo { RawPath = Path.Combine(dir, "tests") },
        }, container);
        return container;
    }

    [Fact]
    public void TestSwitchesListAndRunTheTestsOfTheProgram()
    {
        string dir = CreateDirectory();
        CreateTestProject(dir);
        var (exitCode, output) = Run(dir, "/listtests", "tests.vgdbtestcontainer");
        Assert.True(exitCode == 0, output);
        var lines = output.Split('\n').Select(l => l.Trim()).ToArray();
        Assert.Equal(new[] { "Addition", "Subtraction" }, lines.SkipWhile(l => l != "Discovered the following tests:").Skip(1).Take(2));

        (exitCode, output) = Run(dir, "/runtests", "/output:report.xml", "tests.vgdbtestcontainer");
        Assert.True(exitCode == 0, output);
        Assert.Contains("Addition - Passed", output);
        Assert.Contains("Subtraction - Failed", output);
        // Each test's location is counted from 1, as gdb's "info line" gives it: the line of the
        // function's opening brace, the one after its name.
        int line = TestProgram.Split('\n').TakeWhile(l => !l.StartsWith("void test_Addition")).Count() + 2;
        Assert.Contains("<TestLocation>" + Path.Combine(dir, "tests.c") + ":" + line + "</TestLocation>", File.ReadAllText(Path.Combine(dir, "report.xml")));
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

    /// <summary>
    /// The README's /vagrant_ssh: run from the launcher's own folder, with a made Vagrant machine
    /// (its index under VAGRANT_HOME) and a vagrant on PATH whose ssh-config names a test sshd:
    /// the launcher connects and starts the terminal program (part 015) from its folder (under
    /// Mono its WPF entry point cannot load, which it reports on the output it shares).
    /// </summary>
    [Fact]
    public void VagrantSshStartsTheTerminalFromTheLauncherFolder()
    {
        using (var server = new SshServerFixture())
        {
            string dir = CreateDirectory(), bin = Path.Combine(dir, "bin"), index = Path.Combine(dir, "vagrant.d", "data", "machine-index");
            Directory.CreateDirectory(bin);
            Directory.CreateDirectory(index);
            File.WriteAllText(Path.Combine(index, "index"), "{\"machines\": {\"f00d\": {\"vagrantfile_path\": \"" + dir + "\", \"name\": \"default\", \"state\": \"running\"}}}");
            File.WriteAllText(Path.Combine(bin, "vagrant.exe"), $"#!/bin/sh\nprintf 'Host default\\n  HostName 127.0.0.1\\n  Port {server.Port}\\n  User {System.Environment.UserName}\\n  IdentityFile {server.KeyFile}\\n'\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "vagrant.exe")).WaitForExit();

            string launcher = Path.Combine(Path.GetDirectoryName(typeof(LauncherTests).Assembly.Location), "..", "..", "..", "009_part", "bin", "Debug", "Launcher.exe");
            var info = new ProcessStartInfo("mono", "\"" + launcher + "\" /vagrant_ssh:f00d") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["HOME"] = dir;
            info.EnvironmentVariables.Remove("XDG_DATA_HOME");
            info.EnvironmentVariables["VAGRANT_HOME"] = Path.Combine(dir, "vagrant.d");
            // The program splits PATH at ';' when it looks for vagrant.exe.
            info.EnvironmentVariables["PATH"] = bin + ";" + info.EnvironmentVariables["PATH"];
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0 && output.Contains("entry point method could not be loaded due to Could not load file or assembly 'PresentationFramework"), output);
            }
        }
    }
}

/// <summary>
/// The connection that /vagrant_ssh makes from what `vagrant ssh-config` prints.
/// </summary>
[Collection("AppHost")]
public class VagrantConnectionTests
{
    /// <summary>
    /// A machine that signs in with a password: the settings carry it, saved as the terminal
    /// program (part 015) reads saved passwords.
    /// </summary>
    [Fact]
    public void PasswordFromSshConfigIsSavedInTheSettings()
    {
        var previousRunner = AppHost.ActionRunner;
        string dir = Path.Combine(Path.GetTempPath(), "vagrant-" + Path.GetRandomFileName()), vagrant = Path.Combine(dir, "vagrant.exe");
        Directory.CreateDirectory(dir);
        File.WriteAllText(vagrant, "#!/bin/sh\nprintf 'Host default\\n  HostName 127.0.0.1\\n  Port 2222\\n  User vagrant\\n  PasswordAuthentication yes\\n  Password s3cret\\n'\n");
        Process.Start("chmod", "+x " + vagrant).WaitForExit();
        try
        {
            var settings = new VisualGDB.VisualGDBSettings();
            settings.Common.Tools.VagrantLocation = vagrant;
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, settings);
            var ssh = VagrantHelper.CreateConnectionSettings(new VagrantHelper.MachineInfo { Id = "f00d", VagrantfilePath = dir, Name = "default" }, null);
            Assert.Equal("s3cret", VisualTTY.Backend.NewConnectionController.DecryptSavedPassword(ssh));
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
        }
    }
}
