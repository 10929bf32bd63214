using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A caret drawn by the view itself where the system has none (Mono on Linux and macOS): it blinks
/// every 500 ms and is painted over the text after the view has painted.
/// </summary>
public class UnixCaret : CaretBase
{
	private readonly Timer _Timer = new Timer { Interval = 500 };
	private bool _Visible, _BlinkOn;
	private Rectangle _Rect;

	public UnixCaret(ReadonlyTextBrowser owner) : base(owner)
	{
		_Timer.Tick += (s, e) => { _BlinkOn = !_BlinkOn; Owner.Invalidate(_Rect); };
		owner.Paint += OnPaint;
		owner.Disposed += (s, e) => _Timer.Dispose();
	}

	void OnPaint(object sender, PaintEventArgs e)
	{
		if (_Visible && _BlinkOn)
			e.Graphics.FillRectangle(SystemBrushes.WindowText, _Rect);
	}

	protected override void ShowCaret(Point position, Size size)
	{
		Owner.Invalidate(_Rect);
		_Rect = new Rectangle(position, size);
		_Visible = _BlinkOn = true;
		_Timer.Stop();
		_Timer.Start();
		Owner.Invalidate(_Rect);
	}

	protected override void MoveCaret(Point position)
	{
		ShowCaret(position, _Rect.Size);
	}

	protected override void HideCaret()
	{
		if (!_Visible)
			return;
		_Visible = false;
		_Timer.Stop();
		Owner.Invalidate(_Rect);
	}
}
