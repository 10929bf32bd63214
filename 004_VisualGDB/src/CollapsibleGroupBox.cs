using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A group box of the Windows Forms settings pages: its frame is drawn in FrameColor, and a click
/// on its caption line folds it to that line and unfolds it to its former size.
/// </summary>
internal class CollapsibleGroupBox : GroupBox
{
	Color frameColor = SystemColors.ControlDark;
	bool collapsed;
	Size expandedSize, expandedMinimumSize;

	public Color FrameColor
	{
		get => frameColor;
		set
		{
			frameColor = value;
			Invalidate();
		}
	}

	int CaptionHeight => Font.Height + 4;

	[DefaultValue(false)]
	public bool Collapsed
	{
		get => collapsed;
		set
		{
			if (collapsed == value)
				return;
			collapsed = value;
			if (collapsed)
			{
				expandedSize = Size;
				expandedMinimumSize = MinimumSize;
				MinimumSize = new Size(expandedMinimumSize.Width, 0);
				Height = CaptionHeight;
			}
			else
			{
				MinimumSize = expandedMinimumSize;
				Height = expandedSize.Height;
			}
			Invalidate();
		}
	}

	protected override void OnMouseClick(MouseEventArgs e)
	{
		base.OnMouseClick(e);
		if (e.Button == MouseButtons.Left && e.Y < CaptionHeight)
			Collapsed = !collapsed;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		string caption = (collapsed ? "[+] " : "[-] ") + Text;
		Size textSize = TextRenderer.MeasureText(e.Graphics, caption, Font);
		int middle = textSize.Height / 2;
		e.Graphics.Clear(BackColor);
		using (Pen pen = new Pen(frameColor))
		{
			if (collapsed)
				e.Graphics.DrawLine(pen, textSize.Width + 8, middle, Width - 1, middle);
			else
			{
				e.Graphics.DrawLines(pen, new[] { new Point(6, middle), new Point(0, middle), new Point(0, Height - 1), new Point(Width - 1, Height - 1), new Point(Width - 1, middle), new Point(textSize.Width + 8, middle) });
			}
		}
		TextRenderer.DrawText(e.Graphics, caption, Font, new Point(6, 0), Enabled ? ForeColor : SystemColors.GrayText);
	}
}
