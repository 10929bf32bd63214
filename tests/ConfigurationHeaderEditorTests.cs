using System;
using System.IO;
using Xunit;

public class ConfigurationHeaderEditorTests : IDisposable
{
    readonly string _File = Path.Combine(Path.GetTempPath(), "sdk-config-" + Guid.NewGuid().ToString("N") + ".h");

    public void Dispose() { File.Delete(_File); }

    /// <summary>
    /// The #define edits of an SDK configuration header (016's code-sense profile editor): changed
    /// values are written in place, new names go before the include guard's #endif.
    /// </summary>
    [Fact]
    public void ChangedDefinesAreWrittenInPlaceAndNewOnesBeforeTheGuardEnd()
    {
        File.WriteAllLines(_File, new[] { "#ifndef SDK_CONFIG_H", "#define SDK_CONFIG_H", "  #  define HEAP_SIZE   4096", "#define USE_UART 1", "#endif", "/* end */" });
        var editor = new ConfigurationHeaderEditor(_File, null);
        Assert.Equal("4096", editor.Values["HEAP_SIZE"]);
        Assert.Equal("", editor.Values["SDK_CONFIG_H"]);

        editor.Values["HEAP_SIZE"] = "8192";
        editor.Values["USE_SPI"] = "0";
        editor.Save();

        Assert.Equal(new[] { "#ifndef SDK_CONFIG_H", "#define SDK_CONFIG_H", "  #  define HEAP_SIZE 8192", "#define USE_UART 1", "#define USE_SPI 0", "#endif", "/* end */" }, File.ReadAllLines(_File));
    }
}
