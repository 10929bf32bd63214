namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	public interface IPresentationRuleCollection
	{
		/// <summary>
		/// Returns the rule for a key, or null when none matches.
		/// </summary>
		PresentationRule LookupRule(object key);
	}
}
