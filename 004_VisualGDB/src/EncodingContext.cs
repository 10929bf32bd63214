/// <summary>
/// What an IBranchEncoder writes: the code the instruction refers to, and its argument (the
/// register number in the low bits; BranchEncodings.Bit32Boundary asks an address computation for
/// a Thumb address).
/// </summary>
public class EncodingContext
{
	public CodeReference Target;
	public ulong Argument;

	public EncodingContext(CodeReference target, ulong argument)
	{
		Target = target;
		Argument = argument;
	}
}
