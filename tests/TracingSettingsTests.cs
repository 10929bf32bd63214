using System.Collections.Generic;
using BSPEngine;
using MeldeTia;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Debugging;
using Xunit;

/// <summary>
/// The default software-tracing settings that the embedded tracing page offers for a device: a
/// catalog entry read from XML, chosen by the device name and the symbols found in the program.
/// </summary>
public class TracingSettingsTests
{
    static DefaultTracingSettings RoundTrip(DefaultTracingSettings entry) => XmlTools.LoadObjectFromString<DefaultTracingSettings>(XmlTools.SaveObjectToString(entry));

    [Fact]
    public void CatalogEntryMatchesTheDeviceAndNeedsEveryRequiredSymbol()
    {
        var entry = RoundTrip(new DefaultTracingSettings { RequiredSymbols = new[] { "_estack", "g_pfnVectors" }, DeviceNameRegex = new SerializableRegex("^STM32F4") });
        var symbols = new HashSet<string> { "_estack", "g_pfnVectors", "main" };

        Assert.True(entry.IsMatch(symbols, "STM32F407VG"));
        Assert.False(entry.IsMatch(symbols, "NRF52840_XXAA"));
        Assert.False(entry.IsMatch(new HashSet<string> { "_estack" }, "STM32F407VG"));
        Assert.False(entry.IsMatch(null, "STM32F407VG"));
        // Without a device name only the symbols decide.
        Assert.True(entry.IsMatch(symbols, null));
    }
}
