/*
 * Checks which formatters the registry offers for a given value size. A provided type moves its
 * formatter to the front, while Unknown keeps the default order.
 */
using System;
using VisualGDBExtensibility.LiveWatch;
using Xunit;

/// <summary>
/// The default live watch formatters offered for a value of a given size.
/// </summary>
public class LiveWatchFormatTests
{
    [Fact]
    public void ProvidedTypeComesFirstWithoutChangingTheDefaultOrder()
    {
        var registry = new LiveWatchFormatterRegistry();
        var bytes = BitConverter.GetBytes(1.5f);

        var preferred = registry.GetFormatters(4, ScalarVariableType.Float32);
        Assert.Equal(4, preferred.Length);
        Assert.Same(registry.GetFormatter(ScalarVariableType.Float32), preferred[0]);
        Assert.Equal("1.5", ((IDeprecatedLiveWatchFormatter)preferred[0]).FormatValue(bytes));

        // The default order for 4 bytes starts with SignedInteger32 and has Float32 third.
        var defaults = registry.GetFormatters(4, ScalarVariableType.Unknown);
        Assert.Same(registry.GetFormatter(ScalarVariableType.SignedInteger32), defaults[0]);
        Assert.Same(registry.GetFormatter(ScalarVariableType.Float32), defaults[2]);
    }

    [Fact]
    public void SingleBytesAlsoGetHexAndTextAndUnknownSizesGetNothing()
    {
        var registry = new LiveWatchFormatterRegistry();
        var formatters = registry.GetFormatters(1, ScalarVariableType.UnsignedInteger8);

        Assert.Equal(4, formatters.Length);
        // The fourth formatter for one byte shows both hex and the character; 0x41 shows as 'A'.
        Assert.Equal("0x41 'A'", ((IDeprecatedLiveWatchFormatter)formatters[3]).FormatValue(new byte[] { 0x41 }));
        // No formatter handles 3 bytes.
        Assert.Empty(registry.GetFormatters(3, ScalarVariableType.Unknown));
    }
}
