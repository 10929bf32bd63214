/// <summary>
/// A difference attached to a line of an editor view (IInstructionNode.GetSpans), with the text
/// its tooltip shows (the other version of the line).
/// </summary>
public class DiffEntry : LineElement2
{
	readonly string _Text;

	public DiffEntry(BuildPhase type, string text)
	{
		Type = type;
		_Text = text;
	}

	public BuildPhase Type { get; }

	public string GetText() => _Text;
}
