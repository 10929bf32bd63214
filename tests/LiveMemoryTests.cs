/*
 * Compiles a small C program with gcc in a temporary directory, then attaches the live-memory
 * agent to the running process by its id to read one variable and overwrite it. Another test
 * builds the agent's C source locally for a Linux project that has no toolchain set, and a third
 * attaches to a process that has already exited. The constructor leaves the compiled program in
 * the directory, and Dispose kills any still-running copy before removing the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The live-memory agent (LiveMemoryAgent with the LiveMemoryAgent.c it builds on the machine of
/// the program) reading and writing a running program's memory.
/// </summary>
public class LiveMemoryTests : IDisposable
{
    /// <summary>
    /// Prints the address of value, then polls every 10 ms and exits only once the test has written
    /// the expected value into it.
    /// </summary>
    const string Program = @"
#include <stdio.h>
#include <unistd.h>
volatile unsigned value = 0x12345678;
int main()
{
    printf(""%p\n"", (void *)&value);
    fflush(stdout);
    while (value != 0xCAFEF00D)
        usleep(10000);
    return 0;
}
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "livemem-" + Path.GetRandomFileName());
    Process program;

    public LiveMemoryTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);
    }

    public void Dispose()
    {
        if (program != null && !program.HasExited)
            program.Kill();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void AgentReadsAndWritesTheMemoryOfARunningProgram()
    {
        program = Process.Start(new ProcessStartInfo(Path.Combine(dir, "prog")) { UseShellExecute = false, RedirectStandardOutput = true });
        // The %p output may start with 0x; that prefix is stripped before the rest is parsed as
        // hex.
        ulong address = Convert.ToUInt64(Regex.Replace(program.StandardOutput.ReadLine(), "^0x", ""), 16);

        using (var agent = new LiveMemoryAgent(CommandRunner2.CreateLocal(), false, program.Id))
        {
            agent.Start();
            // The variable's initial value, read back as little-endian bytes.
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, agent.ReadMemory(address, 4));

            agent.WriteMemory(address, new byte[] { 0x0D, 0xF0, 0xFE, 0xCA }, 0, 4);
            // The loop sees the written value and exits; the wait is capped at 10 seconds.
            Assert.True(program.WaitForExit(10000), "the program did not see the written value");
        }
    }

    [Fact]
    public void AgentIsBuiltLocallyForAProjectWithoutAToolchain()
    {
        var settings = new VisualGDB.VisualGDBProjectSettings2 { Project = new VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings() };
        using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        {
            // The output name comes from the random directory name, so separate runs do not share
            // an executable.
            string executable = BuildHelper2.BuildExecutable(context, Path.GetFileName(dir) + "-agent", "LiveMemoryAgent.c", "-O0", false);
            try
            {
                Assert.True(File.Exists(executable), executable);
            }
            finally
            {
                File.Delete(executable);
            }
        }
    }

    [Fact]
    public void AgentOfAProcessThatIsGoneReportsTheFailure()
    {
        // The process has exited before the agent starts, so its id names no process and the read
        // fails.
        var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
        gone.WaitForExit();
        using (var agent = new LiveMemoryAgent(CommandRunner2.CreateLocal(), false, gone.Id))
        {
            agent.Start();
            var error = Assert.ThrowsAny<Exception>(() => agent.ReadMemory(0x1000, 4));
            Assert.Contains("ENOENT", error.Message);
        }
    }
}
