/*
 * Enumerates icons for tool windows. The values are implicit, so inserting a member renumbers
 * every later one.
 */
namespace GalleRio.GUI
{
	public enum ToolWindowIcon
	{
		Tux,
		ConsoleOld,
		Logcat,
		Embedded,
		Vgdb,
		Comport,
		FileManager,
		Profiler,
		Console,
		Lens,
		Find,
		Graph,
		Tree,
		Memory,
		Timer,
		Test,
		Coverage,
		Output,
		CodeExplorer,
		Trace,
	}
}
