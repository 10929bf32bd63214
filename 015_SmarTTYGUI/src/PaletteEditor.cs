using System.Drawing;
using System.Windows.Forms;
using ZalmeZa.Terminal;

namespace SmarTTY.GUI
{
	/// <summary>
	/// Edits the 16 colors of a terminal palette (a copy; GetPalette returns the result).
	/// </summary>
	public class PaletteEditor : Form
	{
		readonly TerminalColors _Palette;

		public PaletteEditor(TerminalColors palette)
		{
			_Palette = palette.Clone();
			Text = "Terminal palette";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = MinimizeBox = false;
			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 2, Padding = new Padding(6) };
			for (int bright = 0; bright < 2; bright++)
				for (int i = 0; i < 8; i++)
				{
					var colors = bright == 0 ? _Palette.Normal : _Palette.Bright;
					int index = i;
					var button = new Button { Width = 32, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = ToColor(colors[i]) };
					button.Click += (s, e) =>
					{
						using (var dlg = new ColorDialog { Color = button.BackColor, FullOpen = true })
						{
							if (dlg.ShowDialog() != DialogResult.OK)
								return;
							colors[index] = TerminalColor.FromArgb(dlg.Color.R, dlg.Color.G, dlg.Color.B);
							button.BackColor = dlg.Color;
						}
					};
					table.Controls.Add(button, i, bright);
				}
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var reset = new Button { Text = "PuTTY colors", AutoSize = true };
			reset.Click += (s, e) =>
			{
				for (int i = 0; i < 8; i++)
				{
					_Palette.Normal[i] = TerminalColors.PuTTY.Normal[i];
					_Palette.Bright[i] = TerminalColors.PuTTY.Bright[i];
					((Button)table.GetControlFromPosition(i, 0)).BackColor = ToColor(_Palette.Normal[i]);
					((Button)table.GetControlFromPosition(i, 1)).BackColor = ToColor(_Palette.Bright[i]);
				}
			};
			buttons.Controls.AddRange(new Control[] { cancel, ok, reset });
			Controls.Add(table);
			Controls.Add(buttons);
			AcceptButton = ok;
			CancelButton = cancel;
			ClientSize = new Size(8 * 40 + 12, 2 * 40 + 50);
		}

		static Color ToColor(TerminalColor c) => Color.FromArgb(c.Red, c.Green, c.Blue);

		public TerminalColors GetPalette() => _Palette;
	}
}
