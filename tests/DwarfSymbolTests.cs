/*
 * Compiles small C programs with gcc in a temporary directory for each test and checks what the
 * DWARF reader gets from them. Functions map to the file and line of their declaration under both
 * DWARF 4 and 5. A global variable is placed at its ELF symbol address, and a struct used by two
 * units is merged into one type. A row from a file included inside a function keeps that file, and
 * line-table rows fall within a function's address range. The constructor writes the shared
 * program and Dispose deletes the directory with everything built there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Reading the DWARF of a program built by gcc: which file and line each ELF symbol comes from.
/// </summary>
public class DwarfSymbolTests : IDisposable
{
    const string Program = @"int counter = 5;

int twice(int x)
{
    return x * 2;
}

int main(void)
{
    return twice(counter);
}
";

    /// <summary>
    /// A random name keeps separate test instances and repeated runs from sharing a directory.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "dwarf-" + Path.GetRandomFileName());

    public DwarfSymbolTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    void Build(string dwarfVersion)
    {
        // The -gdwarf-N option passed in chooses which DWARF version the reader has to parse.
        Gcc("-g " + dwarfVersion + " -O0 -o prog prog.c");
    }

    void Gcc(string arguments)
    {
        // Runs gcc in dir so the relative file names resolve there; a nonzero exit fails the test
        // before any reader is opened.
        var process = Process.Start(new ProcessStartInfo("gcc", arguments) { WorkingDirectory = dir, UseShellExecute = false });
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Theory]
    [InlineData("-gdwarf-4")]
    [InlineData("-gdwarf-5")]
    public void FindsTheSourceLineOfEachFunction(string dwarfVersion)
    {
        Build(dwarfVersion);
        using (var reader = new DwarfReader(Path.Combine(dir, "prog")))
        {
            var index = reader.CreateSymbolIndex();
            var symbols = reader.LoadSymbols(ResolverOptions.Default, false).ToArray();

            SourceLocation location;
            Assert.True(index.TryFindSymbol(symbols.Single(s => s.Name == "twice"), out location));
            Assert.Equal("prog.c", Path.GetFileName(location.FileName));
            Assert.Equal(3, location.Line);

            Assert.True(index.TryFindSymbol(symbols.Single(s => s.Name == "main"), out location));
            Assert.Equal(8, location.Line);

            // A symbol that the program's own units do not describe has no location.
            Assert.False(index.TryFindSymbol(symbols.Single(s => s.Name == "_start"), out location));
        }
    }

    [Fact]
    public void PlacesAGlobalVariableAtItsSymbolAddress()
    {
        Build("-gdwarf-4");
        using (var reader = new DwarfReader(Path.Combine(dir, "prog")))
        {
            // Builds the symbol index with the Write and System flags; its Symbols must contain
            // both the function main and the global counter.
            var index = reader.BuildSymbols(SymbolSource.DefaultSymbolRoot, FileFlags.Write | FileFlags.System, ResolverOptions.Default);
            var counter = index.Symbols.Single(s => s.Name == "counter");
            var main = index.Symbols.Single(s => s.Name == "main");
            Assert.False(counter.IsFunction);
            Assert.Equal(reader.LoadSymbols(ResolverOptions.Default, false).Single(s => s.Name == "counter").Address, counter.Address);

            // The resolver is scoped to main's unit and DIE offset, and the global counter is
            // resolved from that scope.
            var resolver = new LocationResolver(reader, index, new LocationReaderFactory(), main.Unit, main.Symbol.Function.DieOffset, "main", true);
            var location = resolver.GetVariableLocation(counter.Symbol.Function);
            // A global resolves to exactly one address piece, with an offset of 0.
            var piece = Assert.IsType<DebugFrame.LocationPiece.AddressPiece>(Assert.Single(location.Pieces));
            Assert.Equal(counter.Address, piece.Address);
            Assert.Equal(0, location.Offset);

            // A function has no location of its own.
            Assert.Throws<Exception>(() => resolver.GetVariableLocation(main.Symbol.Function));
        }
    }

    [Fact]
    public void WithHiddenAloneEachUnitMapsItsVariablesToTheMergedTypes()
    {
        // Both units include the same struct definition, so each unit describes point_t on its own
        // and the index has to merge the two.
        File.WriteAllText(Path.Combine(dir, "point.h"), "typedef struct point { int x, y; } point_t;\n");
        File.WriteAllText(Path.Combine(dir, "a.c"), "#include \"point.h\"\npoint_t origin;\nint main(void) { return origin.x; }\n");
        File.WriteAllText(Path.Combine(dir, "b.c"), "#include \"point.h\"\npoint_t corners[2];\n");
        Gcc("-g -O0 -o two a.c b.c");
        using (var reader = new DwarfReader(Path.Combine(dir, "two")))
        {
            var index = reader.BuildSymbols(SymbolSource.DefaultSymbolRoot, FileFlags.Write | FileFlags.Hidden, ResolverOptions.Default);
            var origin = index.RootLevelSymbols.Single(s => s.Name == "origin").VariableObject;
            var corners = index.RootLevelSymbols.Single(s => s.Name == "corners").VariableObject;
            Assert.Equal("point_t", origin.Name);
            // point_t is two ints, 8 bytes, and corners holds two of them, 16 bytes.
            Assert.Equal(8, origin.ByteSize);
            Assert.Equal(16, corners.ByteSize);
            // The second unit's point_t is merged into the first one's.
            Assert.Same(origin, index.UnitList.Types.FindType(corners.BaseType.Identity));
        }
    }

    [Fact]
    public void ARowInsideAFunctionGivesItsOwnFileAndLine()
    {
        File.WriteAllText(Path.Combine(dir, "body.inc"), "return x * 2;\n");
        File.WriteAllText(Path.Combine(dir, "inc.c"), "\nint twice(int x)\n{\n#include \"body.inc\"\n}\nint main(void) { return twice(3); }\n");
        Gcc("-g -O0 -o inc inc.c");
        using (var reader = new DwarfReader(Path.Combine(dir, "inc")))
        {
            // The units as the address resolver (SymbolResolver2) loads them with the line table.
            var unit = reader.LoadUnits(FileFlags.Write | FileFlags.Hidden | FileFlags.System | FileFlags.Read).Symbols.Single(u => u.Name == "inc.c");
            var map = new System.Collections.Generic.Dictionary<ulong, SourceLocation3>();
            // Fills the map, keyed by code address, with each row's file, line and enclosing
            // function.
            unit.AddLineEntries(map);

            // Picks the only row whose file is body.inc and looks up its entry by that row's
            // address.
            var row = map[unit.LineProgram.Lines.Single(l => Path.GetFileName(l.File.FullPath) == "body.inc").Address];
            Assert.Equal("twice", row.Function.Name);
            Assert.Equal("body.inc", Path.GetFileName(row.File));
            // For the row inside body.inc, the function line is 1, the included file's line,
            // rather than the declaration line.
            Assert.Equal(1, row.Function.Line);

            // The function's entry keeps its declaration.
            var entry = map[row.Function.Address];
            Assert.Equal("inc.c", Path.GetFileName(entry.File));
            Assert.Equal(2, entry.Function.Line);
        }
    }

    [Theory]
    [InlineData("-gdwarf-4")]
    [InlineData("-gdwarf-5")]
    public void LineTableMapsCodeToSourceLines(string dwarfVersion)
    {
        Build(dwarfVersion);
        using (var reader = new DwarfReader(Path.Combine(dir, "prog")))
        {
            var twice = reader.LoadSymbols(ResolverOptions.Default, false).Single(s => s.Name == "twice");
            var unit = reader.LoadUnits(FileFlags.Read).Symbols.Single(u => u.Name == "prog.c");

            // Rows count lines from 0: "return x * 2;" is the fifth line of the program.
            var body = unit.LineProgram.Lines.Where(l => l.Address >= twice.Address && l.Address < twice.Address + twice.Size).ToArray();
            Assert.Contains(body, l => l.Line == 4);
            Assert.All(body, l => Assert.Equal("prog.c", Path.GetFileName(l.File.FullPath)));
            Assert.DoesNotContain(body, l => l.Line == 9);
        }
    }
}
