using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Backend.Embedded
{
	/// <summary>
	/// One FLASH patcher hardware test (/testpatcher:&lt;file.xml&gt;, FlashPatcherTester.RunPatcherTest):
	/// the debug method that reaches the board, the patcher to test and the GDB that drives it.
	/// </summary>
	public class FLASHPatcherTestSetup
	{
		public DebugMethodReference DebugMethod;
		public FLASHPatcherSettings Patcher;
		public string GDBExecutable;
	}
}
