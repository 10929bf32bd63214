/// <summary>
/// What a trace operand yields: a register's contents, an address to read the traced data at, or
/// a plain value.
/// </summary>
public enum OperandKind
{
	Register,
	Address,
	Value,
}
