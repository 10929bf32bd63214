/// <summary>
/// A trace operand that gives one value: a register, an address (a constant, a symbol, a
/// dereferenced pointer, a context slot) or a plain value. It is stored as a tag byte followed by
/// its fields, and compiled into the chain node that reads it.
/// </summary>
public abstract class ValueOperand : TraceOperand
{
	public abstract OperandKind Kind { get; }

	internal abstract void Write(BinaryTagWriter writer);

	/// <summary>
	/// The node that reads this operand into the record at offset; context is the extent of the
	/// data read at the address the operand gives.
	/// </summary>
	internal abstract ChainNode Compile(uint offset, TraceContext context);

	/// <summary>
	/// The node that ends a chain taking this operand's value as it is, with nothing read through
	/// it; only register operands have one, other operands give null.
	/// </summary>
	internal virtual ChainNode CompileBare()
	{
		return null;
	}
}
