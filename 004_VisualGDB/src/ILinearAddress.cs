/// <summary>
/// A location in the target's address space: a disassembly line is found by it
/// (DisassemblyView.FindByAddress) and a recorded memory chunk starts at it.
/// </summary>
public interface ILinearAddress
{
	ulong LinearAddress { get; }
}
