/// <summary>
/// How the profiler finds the addresses it instruments once the program was moved by the linker
/// (PathSegments.SetRebasingMode): DetectAutomatically reads them from the relocation records that
/// the linker keeps.
/// </summary>
public enum RebasingMode
{
	DetectAutomatically,
}
