using BSPEngine;
using Xunit;

/// <summary>
/// The Keil linker flags that the embedded toolchain test adds for a device of a Keil pack
/// (BspContext.ApplyKeilCpuFlags, from ConfigurationResult).
/// </summary>
public class KeilCpuFlagsTests
{
	[Fact]
	public void SetBasesEntryAndFirstSymbolGoToTheLinker()
	{
		var flags = new ToolFlags { LDFLAGS = "-x" };
		var mcu = new MCU { ID = "dev", RAMBase = 0x20000000 };

		BspContext.ApplyKeilCpuFlags(flags, mcu, new KeilExtension { EntryPoint = "Reset_Handler", FirstSymbol = "__Vectors" }, ToolchainSubtype.ARMClassic);

		// The unset FLASH base (all ones) gives no --ro-base.
		Assert.Equal("-x --rw-base 0x20000000 --entry Reset_Handler --first __Vectors", flags.LDFLAGS);
		Assert.Null(flags.COMMONFLAGS);
	}
}
