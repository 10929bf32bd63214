/*
 * Holds terminal color palettes: eight normal and eight bright colors, selected by index, with a
 * shared PuTTY-style preset and a small color struct whose ToString gives a hex form.
 */
namespace ZalmeZa.Terminal
{
	public class TerminalColors
	{
		/// <summary>
		/// One shared instance. readonly stops the field from being replaced, not the array entries
		/// from changing, so callers that want to edit colors can work on a Clone.
		/// </summary>
		static public readonly TerminalColors PuTTY = new TerminalColors()
		{
			Normal = new[]
			{
				TerminalColor.FromArgb(0, 0, 0), //Black
				TerminalColor.FromArgb(187, 0, 0), //Dark red
				TerminalColor.FromArgb(0, 187, 0), //Dark green
				TerminalColor.FromArgb(187, 187, 0), //Dark yellow
				TerminalColor.FromArgb(0, 0, 187), //Dark blue
				TerminalColor.FromArgb(187, 0, 187), //Dark magenta
				TerminalColor.FromArgb(0, 187, 187), //Dark cyan
				TerminalColor.FromArgb(187, 187, 187), //Light gray
			},
			Bright = new[]
			{
				TerminalColor.FromArgb(85, 85, 85), //Dark gray
				TerminalColor.FromArgb(255, 85, 85), //Red
				TerminalColor.FromArgb(85, 255, 85), //Green
				TerminalColor.FromArgb(255, 255, 85), //Yellow
				TerminalColor.FromArgb(85, 85, 255), //Blue
				TerminalColor.FromArgb(255, 85, 255), //Magenta
				TerminalColor.FromArgb(85, 255, 255), //Cyan
				TerminalColor.FromArgb(255, 255, 255), //White
			},
		};

		public TerminalColor[] Normal, Bright;

		/// <summary>
		/// Copies both arrays. TerminalColor is a struct, so the copies share no entries with the
		/// original.
		/// </summary>
		public TerminalColors Clone()
		{
			return new TerminalColors()
			{
				Bright = (TerminalColor[])Bright.Clone(),
				Normal = (TerminalColor[])Normal.Clone(),
			};
		}
	}

	public struct TerminalColor
	{
		public byte Alpha, Red, Green, Blue;
		
		public TerminalColor(byte a, byte r, byte g, byte b) { Alpha = a; Red = r; Green = g; Blue = b; }
		
		public static TerminalColor FromArgb(byte a, byte r, byte g, byte b) => new TerminalColor(a, r, g, b); 
			
		/// <summary>
		/// The alpha is set to 255, fully opaque.
		/// </summary>
		public static TerminalColor FromArgb(byte r, byte g, byte b) => new TerminalColor(255, r, g, b);

		/// <summary>
		/// Alpha is left out: FromArgb(187, 0, 0) prints "#BB0000".
		/// </summary>
		public override string ToString()
		{
			return string.Format("#{0:X2}{1:X2}{2:X2}", Red, Green, Blue);
		}
	}
}
