namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// One element (a text or a glyph) that a code annotation shows.
	/// </summary>
	public interface IUniversalCodeAnnotationElement
	{
	}
}
