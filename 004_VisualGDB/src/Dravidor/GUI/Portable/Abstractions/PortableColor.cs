namespace Dravidor.GUI.Portable.Abstractions
{
	/// <summary>
	/// A colour as alpha, red, green and blue bytes.
	/// </summary>
	public struct PortableColor
	{
		public readonly byte A, R, G, B;

		public PortableColor(byte a, byte r, byte g, byte b)
		{
			A = a;
			R = r;
			G = g;
			B = b;
		}

		/// <summary>
		/// Packs the channels as ARGB with alpha in the top byte.
		/// </summary>
		public uint ToInt() => ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | B;
	}
}
