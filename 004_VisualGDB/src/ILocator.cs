/// <summary>
/// Finds the same place on another line of an editor view (the column of a caret moving up or
/// down, the operand of a disassembled instruction); views make one from a position.
/// </summary>
public interface ILocator
{
	/// <summary>
	/// The place on the line; null when the line has none (another kind of line, too few operands).
	/// </summary>
	CharPosition? Resolve(IInstructionNode line);
}
