using System.Drawing;
using System.Drawing.Drawing2D;

namespace SmarTTY.Properties
{
	/// <summary>
	/// The 16x16 menu images of the terminal's context menu, drawn once on first use.
	/// </summary>
	internal static class Resources
	{
		static Bitmap _CopyHS, _PasteHS, _Add16, _Delete16;

		static Bitmap Draw(System.Action<Graphics> paint)
		{
			var bmp = new Bitmap(16, 16);
			using (var g = Graphics.FromImage(bmp))
			{
				g.SmoothingMode = SmoothingMode.AntiAlias;
				paint(g);
			}
			return bmp;
		}

		static void Page(Graphics g, int x, int y, int w, int h)
		{
			g.FillRectangle(Brushes.White, x, y, w, h);
			g.DrawRectangle(Pens.DimGray, x, y, w, h);
			for (int line = y + 3; line < y + h - 1; line += 2)
				g.DrawLine(Pens.SteelBlue, x + 2, line, x + w - 2, line);
		}

		/// <summary>
		/// Two overlapping pages.
		/// </summary>
		internal static Bitmap CopyHS => _CopyHS ?? (_CopyHS = Draw(g =>
		{
			Page(g, 1, 1, 8, 10);
			Page(g, 6, 4, 8, 10);
		}));

		/// <summary>
		/// A page on a clipboard.
		/// </summary>
		internal static Bitmap PasteHS => _PasteHS ?? (_PasteHS = Draw(g =>
		{
			g.FillRectangle(Brushes.Peru, 1, 2, 10, 12);
			g.DrawRectangle(Pens.SaddleBrown, 1, 2, 10, 12);
			g.FillRectangle(Brushes.Silver, 4, 1, 4, 3);
			Page(g, 6, 5, 8, 10);
		}));

		/// <summary>
		/// A green plus.
		/// </summary>
		internal static Bitmap add16 => _Add16 ?? (_Add16 = Draw(g =>
		{
			g.FillRectangle(Brushes.ForestGreen, 6, 2, 4, 12);
			g.FillRectangle(Brushes.ForestGreen, 2, 6, 12, 4);
		}));

		/// <summary>
		/// A red cross.
		/// </summary>
		internal static Bitmap delete16 => _Delete16 ?? (_Delete16 = Draw(g =>
		{
			using (var pen = new Pen(Color.Firebrick, 3))
			{
				g.DrawLine(pen, 3, 3, 13, 13);
				g.DrawLine(pen, 13, 3, 3, 13);
			}
		}));
	}
}
