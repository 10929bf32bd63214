namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// Font styles of colored text blocks; the values index the styles built by
	/// ThemingEngine.TryLookupStylesForEnum.
	/// </summary>
	public enum TextStyleKind
	{
		Normal,
		Bold,
		Underlined,
		BoldUnderlined,
	}
}
