/// <summary>
/// Combines two Digests, or computes a uint from two uint buffers into an output, through arrays or
/// pointers.
/// </summary>
internal interface ICrcEngine
{
	Digest Combine(Digest first, Digest second);
	uint Compute(uint[] input1, uint length1, uint[] input2, uint length2, uint[] output);
	unsafe uint ComputeUnsafe(uint* input1, uint length1, uint* input2, uint length2, uint* output);
}
