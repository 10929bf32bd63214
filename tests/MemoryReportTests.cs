/*
 * Compiles a small freestanding C program with gcc, with its code at FlashBase and its data at
 * RamBase, and compares what MemoryReportBuilder reports with the allocated sections that readelf
 * lists. The constructor builds prog in a fresh temporary directory for each test, and Dispose
 * removes that directory. Run executes gcc, readelf or objcopy there and fails on a non-zero exit
 * code. Device describes a part with 64 KB of FLASH and 32 KB of RAM; without declared memories
 * the report takes FLASH and RAM from it, and with declared memories it uses those instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BSPEngine;
using Xunit;

/// <summary>
/// The memory utilization report of a built program: a program linked by gcc with its code at a
/// FLASH address and its data at a RAM address, the way an embedded program is laid out.
/// </summary>
public class MemoryReportTests : IDisposable
{
    /// <summary>
    /// With -nostdlib there is no startup code, so _start calls main and then spins; counter is
    /// initialized data, buffer is zero-initialized and message is const.
    /// </summary>
    const string Program = @"
int counter = 5;
char buffer[1000];
const char message[] = ""hello, memory report"";
int main(void) { buffer[0] = message[0]; return counter; }
void _start(void) { main(); for (;;) ; }
";

    const ulong FlashBase = 0x08000000, RamBase = 0x20000000;

    readonly string dir = Path.Combine(Path.GetTempPath(), "memreport-" + Path.GetRandomFileName());
    readonly string elf;

    public MemoryReportTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        elf = Path.Combine(dir, "prog");
        // -Ttext and -Tdata fix the addresses of .text and .data, and --build-id=none leaves out
        // the build-id note section.
        Run("gcc", "-O0 -nostdlib -static -fno-pie -no-pie -Wl,--build-id=none -Wl,-Ttext=0x08000000 -Wl,-Tdata=0x20000000 -o prog prog.c");
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    string Run(string program, string args)
    {
        // Only standard output is redirected, and it is read to the end before WaitForExit, so a
        // full pipe cannot block the child process.
        var process = Process.Start(new ProcessStartInfo(program, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>
    /// The allocated sections as readelf lists them: name, address and size.
    /// </summary>
    List<(string Name, ulong Address, ulong Size)> AllocatedSections(string file)
    {
        var result = new List<(string, ulong, ulong)>();
        // From each section row of readelf -SW the pattern takes the name after the closing
        // bracket, then the address and size, skipping type, offset and entry size. It keeps only
        // rows whose flags contain A (allocated).
        foreach (Match m in Regex.Matches(Run("readelf", "-SW " + file), @"\]\s+(\S+)\s+\S+\s+([0-9a-f]+)\s+[0-9a-f]+\s+([0-9a-f]+)\s+[0-9a-f]+\s+(\S*A\S*)\s"))
            result.Add((m.Groups[1].Value, Convert.ToUInt64(m.Groups[2].Value, 16), Convert.ToUInt64(m.Groups[3].Value, 16)));
        return result;
    }

    static LoadedBSP.LoadedMCU Device()
    {
        return new LoadedBSP.LoadedMCU { ExpandedMCU = new MCU { ID = "TESTMCU", FLASHBase = (uint)FlashBase, FLASHSize = 0x10000, RAMBase = (uint)RamBase, RAMSize = 0x8000 } };
    }

    [Fact]
    public void ReportsFlashAndRamUseOfTheDevice()
    {
        var sections = AllocatedSections(elf);
        var report = MemoryReportBuilder.BuildMemoryReport(elf, Device(), null);

        // No memories were passed, so FLASH and RAM come from the device's base addresses and
        // sizes, and the report marks them as guessed.
        Assert.True(report.ContainsGuessedMemoryAddresses);
        var flash = report.Memories.Single(m => m.MemoryName == "FLASH");
        var ram = report.Memories.Single(m => m.MemoryName == "RAM");
        Assert.Equal(FlashBase, flash.Extension.BaseAddress);
        Assert.Equal(0x10000UL, flash.Total);
        Assert.Equal(RamBase, ram.Extension.BaseAddress);
        Assert.Equal(0x8000UL, ram.Total);

        // Expected usage sums readelf sizes: sections from FlashBase up to RamBase count as FLASH,
        // and those at RamBase or above count as RAM.
        ulong expectedFlash = (ulong)sections.Where(s => s.Address >= FlashBase && s.Address < RamBase).Sum(s => (long)s.Size);
        ulong expectedRam = (ulong)sections.Where(s => s.Address >= RamBase).Sum(s => (long)s.Size);
        Assert.Equal(expectedFlash, flash.Used);
        Assert.Equal(expectedRam, ram.Used);
        Assert.Contains(flash.Sections, s => s.Name == ".text");
        Assert.Contains(ram.Sections, s => s.Name == ".bss" && s.Size == 1000);
    }

    [Fact]
    public void InitializedDataCountsInFlashAtItsLoadAddress()
    {
        // objcopy moves only the load address of .data to 0x08002000 and leaves its run address at
        // RamBase, so the report is expected to list .data once in each memory.
        Run("objcopy", "--change-section-lma .data=0x08002000 prog prog2");
        string copied = Path.Combine(dir, "prog2");
        var report = MemoryReportBuilder.BuildMemoryReport(copied, Device(), null);

        var flash = report.Memories.Single(m => m.MemoryName == "FLASH");
        var ram = report.Memories.Single(m => m.MemoryName == "RAM");
        var loadView = flash.Sections.Single(s => s.Name == ".data");
        Assert.True(loadView.IsLoadView);
        Assert.Equal(0x08002000UL, loadView.Address);
        Assert.Contains(ram.Sections, s => s.Name == ".data" && !s.IsLoadView);
        // Zero-initialized data has no contents to load, so it takes no FLASH.
        Assert.DoesNotContain(flash.Sections, s => s.Name == ".bss");
    }

    [Fact]
    public void DeclaredMemoriesAreUsedAsTheyStand()
    {
        // A single declared ROM of 16 KB at FlashBase replaces the device's FLASH and RAM, and no
        // memory is marked as guessed.
        var memories = new[] { new MCUMemory { Name = "ROM", Address = FlashBase, Size = 0x4000 } };
        var report = MemoryReportBuilder.BuildMemoryReport(elf, Device(), memories);

        Assert.False(report.ContainsGuessedMemoryAddresses);
        Assert.DoesNotContain(report.Memories, m => m.MemoryName == "FLASH");
        Assert.Contains(report.Memories.Single(m => m.MemoryName == "ROM").Sections, s => s.Name == ".text");
        // The data lies in no declared memory; both of its sections share the one Unknown entry.
        var unknown = report.Memories.Single(m => m.MemoryName == "Unknown");
        Assert.Contains(unknown.Sections, s => s.Name == ".data");
        Assert.Contains(unknown.Sections, s => s.Name == ".bss");
    }

    [Fact]
    public void MissingFileIsAnError()
    {
        // A missing ELF file must surface as IOException itself, because Assert.Throws rejects
        // subclasses.
        Assert.Throws<IOException>(() => MemoryReportBuilder.BuildMemoryReport(Path.Combine(dir, "missing"), Device(), null));
    }
}
