/// <summary>
/// A line that an augmentation inserts into an editor view; it stands for no line of the document,
/// so its elements have no source position.
/// </summary>
public interface IInsertedLine : IInstructionNode
{
}
