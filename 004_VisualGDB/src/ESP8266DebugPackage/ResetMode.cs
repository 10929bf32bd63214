/*
 * Reset choices, each tagged with an argument value and a display description.
 */
namespace ESP8266DebugPackage
{
	public enum ResetMode
	{
		[ArgumentValue("soft_reset", "Emulate a CPU reset (non-OTA only)")]
		Soft,

		[ArgumentValue("entry_point", "Jump to entry point")]
		JumpToEntry,

		[ArgumentValue("hard_reset", "Reset entire chip")]
		Hard
	}
}
