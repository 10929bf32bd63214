/*
 * Bundles an instruction with a caller-supplied byte length and emit delegate; Size reports that
 * stored length, and ToString defers to InstructionFormatter for readable text.
 */
using System;

public class EncodedInstruction<TInsn> : IEncodable
{
	private readonly int length;
	private readonly TInsn insn;
    private Func<TInsn, byte[], int, int> doit_func;

    public int Size { get { return length; } }

    public EncodedInstruction(int length, TInsn insn, Func<TInsn, byte[], int, int> doit_func)
    {
        this.length = length;
        this.insn = insn;
        this.doit_func = doit_func;
    }

    /// <summary>
    /// Hands the stored instruction, target buffer and pc to the delegate and returns whatever int
    /// it yields.
    /// </summary>
    public int Emit(byte[] mem, int pc) => doit_func(insn, mem, pc);

    public override string ToString()
    {
        return InstructionFormatter.Format(insn);
    }
}
