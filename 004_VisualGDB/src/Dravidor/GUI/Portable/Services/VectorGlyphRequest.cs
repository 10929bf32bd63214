namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// How a vector glyph is wanted: its height in pixels (the width follows the glyph's aspect
	/// ratio).
	/// </summary>
	public struct VectorGlyphRequest
	{
		public int Height;
	}
}
