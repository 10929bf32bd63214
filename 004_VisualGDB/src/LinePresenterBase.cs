/// <summary>
/// What a presenter attaches to a line of an editor view (IInstructionNode.Presenter).
/// </summary>
public abstract class LinePresenterBase
{
}
