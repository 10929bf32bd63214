/*
 * Builds a C program containing a structure, bitfields, an enum and an array under two DWARF
 * versions. It then checks the live symbol parser's variables and types against the symbol table
 * that DwarfReader reads from the same ELF. For each test the AppHost action runner is swapped for
 * a console runner and put back in Dispose, and the AppHost collection keeps these tests from
 * running alongside other tests in that collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDBExtensibility.LiveWatch;
using Xunit;

/// <summary>
/// Live watch symbols: the global variables and types of a program built by gcc, read from its
/// DWARF and pinned to their addresses.
/// </summary>
[Collection("AppHost")]
public class LiveSymbolParserTests : IDisposable
{
    const string Program = @"typedef enum { IDLE = 0, RUNNING = 3, BLOCKED = -1 } state_t;

struct task
{
    unsigned id;
    unsigned char prio : 3;
    unsigned char ready : 1;
    state_t state;
    short samples[4];
};

typedef struct task task_t;

task_t g_Task = { 7 };
state_t g_State = RUNNING;

int main(void)
{
    return g_Task.id + g_State;
}
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "livesym-" + Path.GetRandomFileName());
    readonly ProjectWizardComponent previousRunner = AppHost.ActionRunner;

    public LiveSymbolParserTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
    }

    public void Dispose()
    {
        AppHost.ActionRunner = previousRunner;
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Runs once per DWARF version, so both encodings must give the same layout.
    /// </summary>
    [Theory]
    [InlineData("-gdwarf-4")]
    [InlineData("-gdwarf-5")]
    public void GlobalStructureIsPinnedAtItsSymbolWithItsMembersLaidOut(string dwarfVersion)
    {
        var process = Process.Start(new ProcessStartInfo("gcc", "-g " + dwarfVersion + " -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        string elf = Path.Combine(dir, "prog");
        ulong symbolAddress;
        // The address from the symbol table is the reference that the parser's variable must
        // match.
        using (var reader = new DwarfReader(elf))
            symbolAddress = reader.LoadSymbols(ResolverOptions.Default, false).Single(s => s.Name == "g_Task").Address;

        using (var parser = new LiveSymbolParser(elf))
        {
            var task = parser.LookupVariable("g_Task");
            Assert.Equal(symbolAddress, task.Address);
            // id takes 4 bytes, the bitfield byte sits at 4, state at 8 and the four shorts at 12
            // to 20.
            Assert.Equal(20, task.Size);

            var members = task.LookupChildren(task.Address);
            Assert.Equal(new[] { "id", "prio", "ready", "state", "samples" }, members.Select(m => m.UserFriendlyName));
            // The two bitfields share the byte after id.
            Assert.Equal(task.Address + 4, members[1].Address);
            Assert.Equal(task.Address + 4, members[2].Address);
            Assert.Equal(task.Address + 8, members[3].Address);

            var state = Assert.IsAssignableFrom<IPinnedEnumVariable>(members[3]);
            Assert.Equal(new[] { "IDLE", "RUNNING", "BLOCKED" }, state.EnumValues.Select(v => v.Name));
            Assert.Equal(-1, state.EnumValues[2].Value);

            var third = task.LookupSpecificChild("samples").LookupSpecificChild("[2]");
            // Element 2 of short samples[4] starts 2 × 2 bytes into the array at offset 12.
            Assert.Equal(task.Address + 12 + 4, third.Address);
            Assert.Equal(2, third.Size);
            Assert.Equal(4, task.LookupSpecificChild("samples").LookupChildren(0).Length);

            Assert.Null(task.LookupSpecificChild("missing"));
            // Passing true as the last argument turns the missing member into an exception that
            // names it.
            Assert.Contains("does not have a member 'missing'", Assert.ThrowsAny<Exception>(() => task.LookupSpecificChild("missing", 0, true)).Message);
            // main is a function, so it is not found as a variable.
            Assert.Null(parser.LookupVariable("main"));

            // The typedef and the tag name the same structure.
            var type = Assert.IsAssignableFrom<IPinnedVariableStructType>(parser.LookupType("task_t"));
            Assert.Equal(8u, type.LookupMember("state").Offset);
            // samples is four 2-byte shorts.
            Assert.Equal(8, type.AllMembers.Single(m => m.Name == "samples").Size);
            Assert.NotNull(parser.LookupType("task"));
            Assert.Null(parser.LookupType("state_t"));
        }
    }
}
