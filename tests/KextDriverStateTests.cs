using System.IO;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBExtensibility;
using Xunit;

public class KextDriverStateTests
{
	/// <summary>
	/// The KEXT session's driver is loaded when the kernel's list of loaded extensions (the
	/// kgmacros' showallkexts, here a user command of the test's gdb) names its bundle; without the
	/// macros the list cannot be read and the state is an error.
	/// </summary>
	[Fact]
	public void TheDriverIsLoadedWhenTheKernelListsItsBundle()
	{
		string script = Path.GetTempFileName();
		File.WriteAllText(script, "define showallkexts\necho 0xffffff7f80a00000 0xffffff7f80a01000 0x5000 120 3 1.2 com.apple.iokit.IOUSBFamily\\n\necho 0xffffff7f80b00000 0xffffff7f80b01000 0x2000 121 0 1.0.0 com.example.mydriver\\n\nend\n");
		var engine = new GDBEngine(new KDPSettings(), "127.0.0.1", null, null, null, "/Users/dev/build/MyDriver.kext");
		var channel = CommandRunner2.CreateLocal().StartSessionProcess(engine, "gdb", "-nx --interpreter mi", null, null, (CommandFlags)3);
		try
		{
			Assert.True(engine.HookStandardHandlers(channel, true));
			Assert.Equal("MyDriver", engine.DriverName);

			engine.UpdateDriverState();
			Assert.Equal(DriverState.Error, engine.DriverState);

			Assert.True(engine.ExecuteMi("-interpreter-exec console \"source " + script.Replace("\\", "/") + "\"").Succeeded);
			engine.UpdateDriverState();
			Assert.Equal(DriverState.Loaded, engine.DriverState);
		}
		finally
		{
			engine.Dispose();
			channel.Dispose();
			File.Delete(script);
		}
	}
}
