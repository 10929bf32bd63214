/*
 * Drives a disassembly view against a fake load source that makes four-byte nop instructions from
 * any address and records each read and each location query. The test reloads the view at an
 * anchor address, takes three lines from its enumeration and passes a selection state over them
 * twice. After the first state change there is exactly one read, covering all three lines from the
 * anchor onward. After the second, once those lines are loaded, their locations are asked for in
 * one batched request with no further read. The host stub keeps only whether the placeholder is
 * shown.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class DisassemblyViewTests
{
    /// <summary>
    /// Minimal address holder, so each made-up instruction carries the address that the view turns
    /// into the line's display number.
    /// </summary>
    class Address : ILinearAddress
    {
        public Address(ulong value) { LinearAddress = value; }
        public ulong LinearAddress { get; }
    }

    class Host : DisassemblyView.IHost
    {
        /// <summary>
        /// Set only through SetPlaceholderVisible; the test reads it after the first state change.
        /// </summary>
        public bool PlaceholderVisible;
        public void Invalidate(bool full) { }
        public void ShowStatus(StatusReport status) { }
        public void UpdateSelection(CopyRange selection) { }
        public void ShowNeighborhood(DisassemblyView.InstructionSlice slice) { }
        public void SetPlaceholderVisible(bool visible) => PlaceholderVisible = visible;
        public CharPosition CaretPosition { get; set; }
    }

    // Four-byte instructions from any address; every read and location request is recorded.
    class Target : DisassemblyView.ILoadSource
    {
        public readonly List<DisassemblyView.LineRange> Reads = new List<DisassemblyView.LineRange>();
        public readonly List<Instruction[]> LocationRequests = new List<Instruction[]>();

        public bool IsUnavailable => false;
        public int? MaxRetries => 4;

        public IAsyncOperation<ArrayHolder> ReadInstructions(DisassemblyView.LineRange range)
        {
            Reads.Add(range);
            // Casts the request to the DwordAddress kind that Reload is given in the test.
            // Instruction i sits at start + 4*i, so a start of 0x1000 gives 0x1000, 0x1004 and
            // 0x1008, which are the display numbers the test expects.
            ulong start = ((ILoadRequest.DwordAddress)range.Request).Address;
            var items = Enumerable.Range(0, range.Count)
                .Select(i => new Instruction { Mnemonic = "nop", OperandText = "#" + i, AddressInfo = new Address(start + 4 * (ulong)i) })
                .ToArray();
            return new CompletedRunningTask<ArrayHolder>(new ArrayHolder(items));
        }

        public IAsyncOperation<InstructionLocation[]> ResolveLocations(Instruction[] instructions, DisassemblyView.LocationQueryFlags flags)
        {
            LocationRequests.Add(instructions);
            // Answers with one default entry per instruction, so the length of each recorded
            // request equals the number of lines located.
            return new CompletedRunningTask<InstructionLocation[]>(new InstructionLocation[instructions.Length]);
        }

        public IAsyncOperation<ILinearAddress> Fetch(ILoadRequest request, bool exact) => null;
    }

    [Fact]
    public void ShownLinesAreReadFromTheAnchorAndThenLocated()
    {
        var host = new Host();
        var target = new Target();
        var view = new DisassemblyView(host, target, new SynchronousDispatcher(null));
        view.Reload(new ILoadRequest.DwordAddress(0x1000), true);

        // Take(3) stops the enumeration after three lines, which is the count that the single read
        // is then expected to cover.
        var shown = view.EnumerateLines(null, 0, 1, false).Take(3).ToArray();
        view.OnStateChanged(new DisassemblyView.SelectionState(shown[0], shown[2], default(CopyRange)));

        // One read of the three shown lines, starting with the anchor itself.
        var read = Assert.Single(target.Reads);
        Assert.Equal(3, read.Count);
        Assert.Equal(DisassemblyView.FetchDirection.AfterAnchorIncludingAnchor, read.Direction);
        Assert.True(host.PlaceholderVisible);

        Assert.Equal(new[] { "0x00001000", "0x00001004", "0x00001008" }, shown.Select(l => l.DisplayNumber));
        Assert.Equal("nop #1", DisassemblyView.ToInstructionInfo(shown[1]).Instruction.Mnemonic + " " + DisassemblyView.ToInstructionInfo(shown[1]).Instruction.OperandText);

        // Once every shown line is loaded, their source locations are asked for in one request.
        view.OnStateChanged(new DisassemblyView.SelectionState(shown[0], shown[2], default(CopyRange)));
        Assert.Single(target.Reads);
        Assert.Equal(3, Assert.Single(target.LocationRequests).Length);
    }
}
