/// <summary>
/// One disassembled instruction of the program, as the disassembly view lists it.
/// </summary>
public class Instruction
{
	public string Mnemonic;

	/// <summary>
	/// The operands as the disassembler prints them; empty for an instruction without any.
	/// </summary>
	public string OperandText;

	/// <summary>
	/// Where the instruction lies; null when the disassembler gave no address.
	/// </summary>
	public ILinearAddress AddressInfo;

	public ulong? Address => AddressInfo?.LinearAddress;

	public override string ToString()
	{
		return string.Format("0x{0:x}: {1} {2}", Address, Mnemonic, OperandText);
	}

	/// <summary>
	/// A request that reads from this instruction on; null when its address is not known.
	/// </summary>
	public ILoadRequest ToLoadRequest()
	{
		return Address.HasValue ? new ILoadRequest.DwordAddress(Address.Value) : null;
	}
}
