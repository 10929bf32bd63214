/*
 * Links a program without the standard library using gcc at fixed text and data addresses. It then
 * edits the result through the ELF file class and checks it with readelf, nm and objcopy. The
 * edits move the load address of .data, add a symbol and add a section without data, and the class
 * must refuse a file with trailing bytes. A tracing memory layout for a buffer placed after .data
 * is also built from the parsed file. The constructor builds the program in a new directory and
 * Dispose removes that directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Editing a program built by gcc with the ELF editor: moving where a section is loaded, adding
/// symbols, and refusing files with bytes it cannot account for.
/// </summary>
public class ElfFileTests : IDisposable
{
    /// <summary>
    /// _start is defined here because -nostdlib brings in no startup code; it calls main and then
    /// loops forever.
    /// </summary>
    const string Program = @"
int counter = 5;
int main(void) { return counter; }
void _start(void) { main(); for (;;) ; }
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "elffile-" + Path.GetRandomFileName());
    readonly string elf;

    public ElfFileTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        elf = Path.Combine(dir, "prog");
        // The fixed -Ttext and -Tdata addresses make the section addresses asserted below known in
        // advance.
        Run("gcc", "-O0 -nostdlib -static -fno-pie -no-pie -Wl,--build-id=none -Wl,-Ttext=0x08000000 -Wl,-Tdata=0x20000000 -o prog prog.c");
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    string Run(string program, string args)
    {
        // Output is redirected and read to its end before waiting, so a tool that writes a lot
        // cannot stall on a full pipe.
        var process = Process.Start(new ProcessStartInfo(program, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Fact]
    public void MovesTheLoadAddressOfASection()
    {
        var file = new ElfFile(elf);
        var data = file.Sections.Single(s => s.Name == ".data");
        Assert.Equal(0x20000000UL, data.NewAddress);
        // Sets the load address of .data to 0x08001000, inside the text region, and saves the edit
        // to a new file.
        data.NewAddress = 0x08001000;
        string moved = Path.Combine(dir, "moved");
        file.Save(moved);

        // The .data segment now runs at its old address but is loaded from FLASH.
        var segments = Regex.Matches(Run("readelf", "-lW moved"), @"LOAD\s+0x([0-9a-f]+)\s+0x([0-9a-f]+)\s+0x([0-9a-f]+)\s+0x([0-9a-f]+)");
        Assert.Contains(segments.Cast<Match>(), m => Convert.ToUInt64(m.Groups[2].Value, 16) == 0x20000000 && Convert.ToUInt64(m.Groups[3].Value, 16) == 0x08001000);

        // Section contents and symbols are unchanged.
        Assert.Equal(Run("objcopy", "-O binary -j .data prog /dev/stdout"), Run("objcopy", "-O binary -j .data moved /dev/stdout"));
        Assert.Contains(" counter", Run("nm", "moved"));
        var reread = new ElfFile(moved);
        Assert.Equal(0x08001000UL, reread.Sections.Single(s => s.Name == ".data").NewAddress);
    }

    [Fact]
    public void AddedSymbolsReachTheSymbolTable()
    {
        var file = new ElfFile(elf);
        var text = file.Sections.Single(s => s.Name == ".text");
        // Adds a symbol of size 4 at 0x08000010 in .text and returns its index; Save with no path
        // writes back to prog, which nm reads next.
        int index = file.AddSymbol("patch_marker", 0x08000010, text.Index, StepCode.ValueTwo, 4);
        file.Save();

        Assert.Matches(@"08000010 T patch_marker", Run("nm", "prog"));
        var symbol = new ElfFile(elf).ReadSymbols().Single(s => s.Name == "patch_marker");
        Assert.Equal(index, symbol.Index);
        Assert.Equal(SymbolBinding.Global, symbol.Binding);
        Assert.Equal(4UL, symbol.Size);
    }

    [Fact]
    public void SavesASectionAddedWithoutData()
    {
        var file = new ElfFile(elf);
        // No data, a size of 0 and the Bss parameters; readelf then lists the section as NOBITS.
        file.AddSection(".extra", null, 0, null, ElfFile.SectionParameters.Bss);
        file.Save();

        Assert.Contains(" .extra ", Run("readelf", "-SW prog"));
    }

    [Fact]
    public void AddedSectionKeepsItsAlignmentAndNoEntrySize()
    {
        var file = new ElfFile(elf);
        file.AddSection(".extra", null, 0, null, ElfFile.SectionParameters.Bss);
        file.Save();

        // After NOBITS come the address, offset and size, then entry size 00, empty flags, link 0,
        // info 0 and alignment 8.
        Assert.Matches(@"\.extra\s+NOBITS\s+\S+\s+\S+\s+\S+\s+00\s+0\s+0\s+8\n", Run("readelf", "-SW prog"));
    }

    // Without a memory map, a trace buffer just after .data is drawn with .data, the only section
    // of its group.
    [Fact]
    public void TracingLayoutShowsTheSectionNextToTheBuffer()
    {
        // A buffer of 0x100 bytes at 0x20000010, just after the start of .data at 0x20000000.
        var layout = new VisualGDB.Common_GUI.WPF.Property_pages.Controls.TracingMemoryLayout(new ElfFile(elf), new AddressRange2(0x20000010, 0x100, false), null, 0);

        Assert.Null(layout.Error);
        Assert.Equal(new[] { ".data", "Trace buffer" }, layout.Ranges.Select(r => r.Name));
    }

    [Fact]
    public void RefusesFilesWithUnaccountedBytes()
    {
        // Appends four bytes that no header of the file describes.
        using (var stream = File.Open(elf, FileMode.Append))
            stream.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);

        var ex = Assert.Throws<Exception>(() => new ElfFile(elf));
        Assert.Contains("Unaccounted data at the end of the ELF file", ex.Message);
    }
}
