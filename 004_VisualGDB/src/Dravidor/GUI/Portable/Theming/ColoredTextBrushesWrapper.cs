using System;
using Dravidor.GUI.Portable.Controls.Specialized;

namespace Dravidor.GUI.Portable.Theming
{
	/// <summary>
	/// The themable object behind the foreground/background brush pairs of one enum.
	/// </summary>
	public class ColoredTextBrushesWrapper<TEnum> where TEnum : struct, Enum
	{
		public readonly TypedColoredTextBlockBrushes<TEnum> Brushes = new TypedColoredTextBlockBrushes<TEnum>();
	}
}
