/// <summary>
/// The tool windows that the program's code asks the IDE to open or show.
/// </summary>
public enum ToolWindowKind
{
	MemoryExplorer,
	Chronometer,
	CoverageReports,
	LiveTracing,
	LiveWatch,
	Disassembly,
	CodeExplorer,
	SmartTerminal,
	Tracepoints,
	TraceData,
}
