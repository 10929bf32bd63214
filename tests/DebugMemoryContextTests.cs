using System;
using Microsoft.VisualStudio.Debugger.Interop;
using Xunit;

public class DebugMemoryContextTests
{
    /// <summary>
    /// The debug engine's code addresses as the IDE's disassembly and stepping windows use them
    /// (016's DebugMemoryContext with 010's CodeContext): an offset address stays a code address and
    /// remembers the address the chain started from; comparing addresses is one of the engine's
    /// licensed operations and is refused without a licence or trial.
    /// </summary>
    [Fact]
    public void OffsetAddressesKeepTheirKindAndOrigin()
    {
        var start = new CodeContext(null, 0x1000, null);
        Assert.Equal(0, start.Add(0x10, out IDebugMemoryContext2 next));
        Assert.Equal(0, ((CodeContext)next).Subtract(0x20, out IDebugMemoryContext2 before));

        var after = Assert.IsType<CodeContext>(next);
        var earlier = Assert.IsType<CodeContext>(before);
        Assert.Equal(0x1010ul, after.Address);
        Assert.Equal(0x0ff0ul, earlier.Address);
        Assert.Equal(0x1000ul, earlier.OriginAddress2);

        var data = new DebugMemoryContext(null, 0x2000, null);
        Assert.Equal(0, data.Add(4, out IDebugMemoryContext2 field));
        Assert.Equal(typeof(DebugMemoryContext), field.GetType());
        Assert.Equal(0x2000ul, ((DebugMemoryContext)field).OriginAddress2);

        Assert.False(LicenseManager.Instance.IsRegistered);
        Assert.Throws<OperationCanceledException>(() => start.Compare(enum_CONTEXT_COMPARE.CONTEXT_EQUAL, new IDebugMemoryContext2[] { after }, 1, out uint found));
    }
}
