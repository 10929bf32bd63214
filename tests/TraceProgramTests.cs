/*
 * Tests share a single flow. CodeLayoutGraph.BuildTracePrograms compiles a schema of DumpNodes,
 * FlatWalker runs the programs over MemoryDumpTests.ImageMemory into one byte array, and
 * RestoreTracedValues turns those bytes back into RecordedVariableNode trees. Text flattens each
 * tree into a string so that whole trees can be compared at once. Other checks show that a schema
 * survives a write-and-read round trip, that an unreadable pointer target and data too short for
 * its schema are handled, and that typed variables become schemas through TraceableItem and
 * SymbolLookup.
 */
using System;
using System.Linq;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;
using Xunit;
using ZalmeZa.ELFParser;

/// <summary>
/// The trace test window's pipeline without its window: a trace schema compiled into trace
/// programs, walked over a made memory image, the recorded data restored into values, and the same
/// values got from the schema read back and from a memory dump.
/// </summary>
public class TraceProgramTests
{
    /// <summary>
    /// Taken from MemoryDumpTests so that the addresses here point into the image that ImageMemory
    /// serves.
    /// </summary>
    const ulong Base = MemoryDumpTests.Base;

    /// <summary>
    /// FindView turns view IDs such as "uint:4" or "string" into views; a null ID marks a node that
    /// only groups its children.
    /// </summary>
    static readonly ISettingsSource Views = new ISettingsSource();
    /// <summary>
    /// The same format goes to the graph and to every walker and serializer in a test, so programs,
    /// data and restored values agree on it.
    /// </summary>
    static readonly ReadSettings Format = new ReadSettings(4, 1024);

    /// <summary>
    /// One TraceDetails object serves as both the node's Descriptor and the details of its
    /// TracedValue, and the name is used for both names of the value.
    /// </summary>
    static DumpNode Node(string name, string view, TraceOperand disposition, DataLayout layout, params DumpNode[] children)
    {
        var details = new TraceDetails { Disposition = disposition, Layout = layout };
        return new DumpNode { Name = name, Descriptor = details, Node = new TracedValue(name, name, null, details, default(SourceLocation), Views.FindView(view)), Children = children };
    }

    /// <summary>
    /// A word with the string its neighbour points to, and three halfwords 4 bytes apart.
    /// </summary>
    static DumpNode[] Schema() => new[]
    {
        Node("word", "uint:4", new TraceOperand.ConstantOperand(Base), new DataLayout.FixedSizeLayout(4),
            Node("text", null, new TraceOperand.OffsetOperand(4), null,
                Node("*text", "string", new TraceOperand.PointerOperand(), new DataLayout.NullTerminatedLayout()))),
        Node("table", null, new TraceOperand.ConstantOperand(Base + 0x20), null,
            Node("[3]", "int:2", new TraceOperand.ArrayOperand(3, 4), new DataLayout.FixedSizeLayout(2))),
    };

    /// <summary>
    /// Renders each node as name=value, followed by its children in braces. For example, an array
    /// node gives "[3]={[0]=1 [1]=2 [2]=3}".
    /// </summary>
    static string Text(RecordedVariableNode[] nodes) => string.Join(" ", nodes.Select(n => n.Name + "=" + n.Value + (n.Children.Length > 0 ? "{" + Text(n.Children) + "}" : "")));

    [Fact]
    public void RecordedDataRestoresTheValuesThatTheDumpGivesToo()
    {
        var graph = new CodeLayoutGraph(Format);
        var schema = Schema();
        // varMap receives the position assigned to each schema node during compilation; its entry
        // for the first node is checked below.
        byte[] data = new FlatWalker(new MemoryDumpTests.ImageMemory(), Format, graph.BuildTracePrograms(schema, out var varMap)).Flatten();

        var restored = graph.RestoreTracedValues(schema, data, null, null, -1, null, null);

        Assert.Equal("word=287454020{text={*text=\"hello\"}} table={[3]={[0]=1 [1]=2 [2]=3}}", Text(restored));
        // A second path reaches the same values: the serializer dumps the schema's memory, and
        // DirectTracer rebuilds values from that dump. Its text must match the restored trace
        // exactly.
        var fromDump = new DirectTracer(null, null).SynchronizeState(schema, new MemoryDumpSerializer(new MemoryDumpTests.ImageMemory(), Format).Serialize(schema));
        Assert.Equal(Text(restored), Text(fromDump));
        Assert.Equal(0, varMap[schema[0]]);
    }

    [Fact]
    public void SchemaReadBackRecordsTheSameDataAndIsStoredAlike()
    {
        var schema = Schema();
        var strings = new ResourceCodecs.HashProvider();
        // The schema's strings go into the hash provider, and its bytes later become the string
        // table that reading needs.
        byte[] stored = SchemaReader.WriteSchema(strings, schema);
        var stream = new ByteStream(stored, 0, -1);
        var readBack = SchemaReader.ReadSchema(ref stream, new ISettingsSource(), new ResourceCodecs.StringTable(strings.GetBytes()));

        var graph = new CodeLayoutGraph(Format);
        byte[] data = new FlatWalker(new MemoryDumpTests.ImageMemory(), Format, graph.BuildTracePrograms(schema, out _)).Flatten();
        // The read-back schema must compile into programs that record the very same bytes, and
        // those bytes must restore to the same values.
        Assert.Equal(data, new FlatWalker(new MemoryDumpTests.ImageMemory(), Format, graph.BuildTracePrograms(readBack, out _)).Flatten());
        Assert.Equal(Text(graph.RestoreTracedValues(schema, data, null, null, -1, null, null)), Text(graph.RestoreTracedValues(readBack, data, null, null, -1, null, null)));
        // Rewriting the read-back schema with a fresh provider must give identical bytes, so the
        // stored form depends only on the schema.
        Assert.Equal(stored, SchemaReader.WriteSchema(new ResourceCodecs.HashProvider(), readBack));
    }

    [Fact]
    public void UnreadablePointerTargetIsRestoredAsUnreadable()
    {
        // "bad" reads 4 bytes at Base + 8, and its pointer child follows the address those bytes
        // hold. The image cannot read that address, so the child is restored as "<unreadable>"
        // instead of failing the restore.
        var schema = new[] { Node("bad", "hex:4", new TraceOperand.ConstantOperand(Base + 8), new DataLayout.FixedSizeLayout(4), Node("*bad", "uint:4", new TraceOperand.PointerOperand(), new DataLayout.FixedSizeLayout(4))) };
        var graph = new CodeLayoutGraph(Format);
        byte[] data = new FlatWalker(new MemoryDumpTests.ImageMemory(), Format, graph.BuildTracePrograms(schema, out _)).Flatten();

        Assert.Equal("bad=00 00 AD DE{*bad=<unreadable>}", Text(graph.RestoreTracedValues(schema, data, null, null, -1, null, null)));
    }

    [Fact]
    public void DataOfAnotherSchemaIsRefused()
    {
        var graph = new CodeLayoutGraph(Format);
        // Three bytes are fewer than this schema records, so the restore throws instead of
        // returning partial values.
        var ex = Assert.Throws<Exception>(() => graph.RestoreTracedValues(Schema(), new byte[] { 1, 2, 3 }, null, null, -1, null, null));
        Assert.Equal("The trace data ends before its schema does", ex.Message);
    }

    [Fact]
    public void ChosenVariableIsTracedUnlessItsSettingsSayNone()
    {
        var type = new Definition(DwarfConstants.dwarf_tag.DW_TAG_base_type, "unsigned int", 4, EntityId.Invalid, 0, null, false);
        // The operand factory places the item at Base; Value takes the item built from the
        // unsigned int type.
        var item = new TraceableItem("counter", type, Views, _ => new TraceOperand.ConstantOperand(Base), TracingOptions.Default, TraceFlags.None, null, default(SourceLine)).Value;
        var lookup = new SymbolLookup(new[] { item });
        int changes = 0;
        lookup.SettingsChanged += (s, e) => changes++;

        var node = Assert.Single(lookup.TopLevelTraceItems);
        // The 4-byte unsigned base type gets the "uint:4" view and a fixed 4-byte layout.
        Assert.Equal("uint:4", node.Node.ValueView.ID);
        Assert.Equal(4, ((DataLayout.FixedSizeLayout)node.Descriptor.Layout).Size);

        // Setting Mode None for the "counter" ID drops the item from the top level and raises
        // SettingsChanged once.
        lookup.Settings = new[] { new TraceSettings { ID = "counter", Mode = VariableTraceMode.None } };
        Assert.Empty(lookup.TopLevelTraceItems);
        Assert.Equal(1, changes);
    }

    /// <summary>
    /// An array is traced as its elements, a stride apart; a char pointer as the string it points to.
    /// </summary>
    [Fact]
    public void ArrayElementsAndTheStringBehindACharPointerAreTraced()
    {
        var types = new TypeCollection();
        var entry = types.AddType(1, new Definition(DwarfConstants.dwarf_tag.DW_TAG_structure_type, "entry", 4, EntityId.Invalid, 0, null, false));
        var entries = types.AddType(2, new Definition(DwarfConstants.dwarf_tag.DW_TAG_typedef, "entries_t", null, entry.Identity, 0, null, false));
        // The array holds 3 elements of a typedef that resolves to the 4-byte struct entry.
        var array = types.AddType(3, new Definition(DwarfConstants.dwarf_tag.DW_TAG_array_type, null, null, entries.Identity, 3, null, false));
        var character = types.AddType(4, new Definition(DwarfConstants.dwarf_tag.DW_TAG_base_type, "char", 1, EntityId.Invalid, 0, null, false));
        // A 4-byte pointer to char, which is traced as the string it points to.
        var pointer = types.AddType(5, new Definition(DwarfConstants.dwarf_tag.DW_TAG_pointer_type, null, 4, character.Identity, 0, null, false));
        var items = new[]
        {
            new TraceableItem("table", array, Views, _ => new TraceOperand.ConstantOperand(Base + 0x20), TracingOptions.Default, TraceFlags.None, null, default(SourceLine)).Value,
            new TraceableItem("name", pointer, Views, _ => new TraceOperand.ConstantOperand(Base + 4), TracingOptions.Default, TraceFlags.None, null, default(SourceLine)).Value,
        };
        var schema = new SymbolLookup(items).TopLevelTraceItems;

        var graph = new CodeLayoutGraph(Format);
        byte[] data = new FlatWalker(new MemoryDumpTests.ImageMemory(), Format, graph.BuildTracePrograms(schema, out _)).Flatten();

        // The array restores as a "[3]" group of three elements at Base + 0x20. The pointer at
        // Base + 4 keeps its value, with the string it targets as its child.
        Assert.Equal("table={[3]={[0]=1 [1]=2 [2]=3}} name=536870928{*name=\"hello\"}", Text(graph.RestoreTracedValues(schema, data, null, null, -1, null, null)));
    }
}
