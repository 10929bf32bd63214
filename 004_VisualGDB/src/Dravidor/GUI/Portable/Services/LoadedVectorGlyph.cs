using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// A vector glyph scaled to the requested height, ready to be stroked. The default value (null
	/// Geometry) stands for a glyph that could not be resolved.
	/// </summary>
	public struct LoadedVectorGlyph
	{
		public Geometry Geometry;
		public Size EffectiveSize;
		public PenLineJoin LineJoin;
	}
}
