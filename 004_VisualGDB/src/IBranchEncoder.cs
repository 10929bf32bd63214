/// <summary>
/// Writes one instruction that refers to another place in the generated code (a branch, a
/// PC-relative load or an address computation) once the address of that place is known.
/// </summary>
public interface IBranchEncoder
{
	/// <summary>
	/// Writes the instruction at buffer[offsetWithinArray], where buffer[0] lies at
	/// bufferStartAddress, and returns the number of bytes written.
	/// </summary>
	int Emit(EncodingContext input, byte[] buffer, ulong bufferStartAddress, uint offsetWithinArray);

	/// <summary>
	/// Throws when the instruction at input.First cannot reach input.Second.
	/// </summary>
	void Validate(UInt64Pair input);

	string Describe(EncodingContext input);

	int GetSize(EncodingContext input);
}
