namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Marks a quoting-mode editor that the scope configurator shows in its plain form (a few
	/// check boxes with their texts and icons).
	/// </summary>
	public interface ISimplePrimaryScopeConfigurator
	{
	}
}
