namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Offered by an outline node whose quoting in an AI request can be adjusted: makes the editor
	/// (view model) for one quoting mode.
	/// </summary>
	public interface OptionItemBase
	{
		IQuotingMode CreateQuotingMode(ReferencedNodeQuotingMode template, bool popupNotSpinner);
	}
}
