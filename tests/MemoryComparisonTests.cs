using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia;
using VisualGDB.WPF;
using Xunit;

public class MemoryComparisonTests
{
    const string Program = @"
struct point { int x; int y; };
struct point origin = { 3, -4 };
const char banner[] = ""memory comparison"";
int main(void) { return origin.x + banner[0]; }
";

    /// <summary>
    /// The GDB session window's Verify Memory: the loadable sections of the ELF file are compared
    /// with the running program's memory, and a variable changed through GDB is the one mismatch.
    /// </summary>
    [Fact]
    public void FindsTheBytesThatDifferFromTheElfFile()
    {
        string dir = Path.Combine(Path.GetTempPath(), "memcmp-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
            var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -no-pie -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
            gcc.WaitForExit();
            Assert.Equal(0, gcc.ExitCode);

            var session = new GdbSession2(new GDBController.GDBSettings(), GdbSessionTests.GdbPatterns());
            var stopped = new ManualResetEvent(false);
            session.StopReceived += (s, e) => stopped.Set();
            var gdb = new RunOptions("gdb", "-q -nx --interpreter=mi2", dir, null, session, null, RunOptions.OutputFraming.Lines, null, null);
            gdb.Start();
            using (gdb)
            {
                Assert.True(session.AttachTransport(gdb, true));
                Assert.True(session.ExecuteMi("-file-exec-and-symbols prog").Succeeded);
                Assert.True(session.ExecuteMi("-break-insert main").Succeeded);
                string error;
                Assert.True(session.ExecuteCommandQuiet("-exec-run", false, out error), error);
                Assert.True(stopped.WaitOne(20000), "no stop reported");
                Assert.True(session.ExecuteMi("-data-evaluate-expression origin.x=7").Succeeded);

                var elf = new ElfFile(Path.Combine(dir, "prog"), null);
                var sections = elf.Sections.Where(s => s.Name == ".data" || s.Name == ".rodata").ToArray();
                var report = new MemoryComparisonReport(elf, sections, new GdbCompletionHost(session), null);

                Assert.Equal(2, report.Sections.Length);
                var address = ulong.Parse(session.EvaluateExpression("(unsigned long)&origin.x", 1, 0));
                var mismatch = Assert.Single(report.Mismatches);
                Assert.Equal(".data", mismatch.Section.Name);
                // 3 became 7: only the lowest byte differs.
                Assert.Equal(address, mismatch.Address);
                Assert.Equal(1, mismatch.Length);
            }
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// A command typed in the GDB session window that resumes the program is recorded as the last
    /// resume command rather than run as text; other commands, however they start, are run.
    /// </summary>
    [Fact]
    public void TellsResumingCommandsFromOthers()
    {
        var regex = VisualGDB.Backend.RegularExpressionCollection.Instance.GDB.ResumingCommand;
        foreach (var command in new[] { "continue", "c", "next 3", "si", "finish", "-exec-continue --all" })
            Assert.True(regex.IsMatch(command), command);
        foreach (var command in new[] { "call step()", "set var c=1", "nexus", "cont_flag", "-exec-interrupt", "info frame" })
            Assert.False(regex.IsMatch(command), command);
    }
}
