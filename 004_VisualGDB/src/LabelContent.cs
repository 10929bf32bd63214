/// <summary>
/// The text that CodeJumpsService shows on a label ("Show references", "3 references (outdated)").
/// </summary>
public struct LabelContent
{
	public string Text;
}
