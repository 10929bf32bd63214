using System.Windows.Media;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// Brushes indexed by the integer value of an enum member.
	/// </summary>
	public interface IIndexedColorCollection
	{
		/// <summary>
		/// Returns null when the index has no color.
		/// </summary>
		Brush GetBrushByIndex(int index);
	}
}
