namespace ZalmeZa.Terminal
{
	/// <summary>
	/// Extra drawing data that a control attaches to terminal cells (the base of its own kinds).
	/// </summary>
	public class CellAttributeExtension
	{
	}
}
