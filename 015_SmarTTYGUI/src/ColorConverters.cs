using System.Drawing;
using ColorWrapper = VisualTTY.DeviceTerminal.DeviceTerminalSettings.ColorWrapper;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Between the colors stored in settings and Windows Forms colors.
	/// </summary>
	public static class ColorConverters
	{
		public static Color ToWinformsColor(this ColorWrapper color) => Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);

		public static ColorWrapper FromWinformsColor(Color color) => new ColorWrapper { Alpha = color.A, Red = color.R, Green = color.G, Blue = color.B };
	}
}
