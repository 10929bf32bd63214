/// <summary>
/// Something attached to a line of an editor view beside its text (a diff entry, an annotation
/// tag, lines inserted before it); IInstructionNode.GetSpans lists them.
/// </summary>
public interface LineElement2
{
}
