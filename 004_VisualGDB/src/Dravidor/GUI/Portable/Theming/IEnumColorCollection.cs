using System;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// One brush per member of TEnum.
	/// </summary>
	public interface IEnumColorCollection<TEnum> where TEnum : Enum
	{
		/// <summary>
		/// Returns null when the value has no color.
		/// </summary>
		Brush GetBrush(TEnum value);
	}
}
