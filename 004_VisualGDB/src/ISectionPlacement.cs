/// <summary>
/// A section whose segment and new address are assigned from the program headers.
/// </summary>
public interface ISectionPlacement
{
	IELFSectionEntry Header { get; }
	IELFProgramHeader Segment { get; set; }
	ulong? NewAddress { get; set; }
}
