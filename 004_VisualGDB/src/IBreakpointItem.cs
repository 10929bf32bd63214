/*
 * Contract for a breakpoint with an enabled toggle, a resolution state, a reset method, a user tag
 * and a source location.
 */
using VisualGDBExtensibility;

public interface IBreakpointItem
{
	bool IsBreakpointEnabled { get; set; }
	void Reset();
	bool IsResolved { get; }
	object Tag { get; set; }
	RawSourceLocation SourceLocation { get; }
}
