/*
 * Each test builds a small C program with gcc and reads its debug information with DwarfReader.
 * The global samples must appear among the index's root-level symbols and, at the same address,
 * among VariableSource's top-level variables. A trace item is made from its variable object at
 * that address. It then runs through the same compile, walk and restore steps as the other trace
 * tests, over a six-byte memory image placed at the symbol's address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using Xunit;

/// <summary>
/// The variables of a program built by gcc as the trace test window traces them: found among the
/// index's root-level symbols with their debug type, turned into trace items and traced over a
/// saved memory image.
/// </summary>
public class TraceVariableTests : IDisposable
{
    const string Program = @"unsigned short samples[3] = { 1, 2, 3 };
const char *label = ""hello"";
int main(void) { return samples[0] + label[0]; }
";

    readonly string dir = Path.Combine(Path.GetTempPath(), "tracevar-" + Path.GetRandomFileName());

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory and its own
    /// gcc build; a failed build fails the test here.
    /// </summary>
    public TraceVariableTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "prog.c"), Program);
        var process = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o prog prog.c") { WorkingDirectory = dir, UseShellExecute = false });
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    class ImageMemory : MemoryReader
    {
        readonly ulong _Address;
        readonly byte[] _Bytes;

        public ImageMemory(ulong address, byte[] bytes)
        {
            _Address = address;
            _Bytes = bytes;
        }

        /// <summary>
        /// Returns 0 for an address outside the image, and otherwise copies up to the image's end.
        /// For an image of 6 bytes at A, a read of 4 at A + 4 copies 2.
        /// </summary>
        public override int ReadMemory(ulong address, byte[] buffer, int offset, int count)
        {
            if (address < _Address || address >= _Address + (ulong)_Bytes.Length)
                return 0;
            int done = Math.Min(count, _Bytes.Length - (int)(address - _Address));
            Array.Copy(_Bytes, (int)(address - _Address), buffer, offset, done);
            return done;
        }
    }

    /// <summary>
    /// With the window's Write | Hidden each unit resolves its types into the merged dictionary.
    /// </summary>
    [Fact]
    public void GlobalArrayIsTracedAsItsElementsFromItsDebugType()
    {
        using (var reader = new DwarfReader(Path.Combine(dir, "prog"), null, null, false))
        {
            var index = reader.BuildSymbols(SymbolSource.DefaultSymbolRoot, FileFlags.Write | FileFlags.Hidden, ResolverOptions.Default, null, null);
            // Single fails the test unless exactly one root-level symbol is named samples.
            var samples = index.RootLevelSymbols.Single(s => s.UserFriendlyName == "samples");
            Assert.Contains(new VariableSource(index, null).TopLevelVariables, v => v.UserFriendlyName == "samples" && v.Address == samples.Address);

            // The operand always yields the symbol's address, so the trace reads from where the
            // image is placed.
            var item = new TraceableItem("samples", samples.LowestLevelVariable.VariableObject, new ISettingsSource(), _ => new TraceOperand.ConstantOperand(samples.Address), TracingOptions.Default, TraceFlags.None, null, default(SourceLine)).Value;
            var schema = new SymbolLookup(new[] { item }).TopLevelTraceItems;
            var format = new ReadSettings(8, 1024);
            var graph = new CodeLayoutGraph(format);
            // Six bytes, two for each unsigned short element, which the assertion below expects to
            // read back as 1, 2 and 3.
            var memory = new ImageMemory(samples.Address, new byte[] { 1, 0, 2, 0, 3, 0 });
            var values = graph.RestoreTracedValues(schema, new FlatWalker(memory, format, graph.BuildTracePrograms(schema, out _)).Flatten(), null, null, -1, null, null);

            // The result has one top-level value whose single child groups the array's elements.
            var elements = Assert.Single(Assert.Single(values).Children);
            Assert.Equal(new[] { "1", "2", "3" }, elements.Children.Select(e => e.Value));
        }
    }
}
