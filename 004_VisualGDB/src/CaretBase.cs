using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The text cursor of a <see cref="ReadonlyTextBrowser"/>: a bar one line high, or a block one
/// character wide in overwrite mode. It shows only while enabled and while the view has the focus
/// (or visibility is forced).
/// </summary>
public abstract class CaretBase
{
	protected readonly ReadonlyTextBrowser Owner;
	private bool _OverwriteMode;
	private bool _ForceVisible;

	public bool caretEnabledFlag = true;

	protected CaretBase(ReadonlyTextBrowser owner)
	{
		Owner = owner;
		owner.GotFocus += (s, e) => { if (IsShown) Show(); };
		owner.LostFocus += (s, e) => { if (!_ForceVisible) HideCaret(); };
	}

	/// <summary>
	/// Set by Show, cleared by Hide.
	/// </summary>
	public bool IsShown { get; private set; }

	public Point Position { get; private set; }

	public bool OverwriteMode
	{
		get => _OverwriteMode;
		set
		{
			if (_OverwriteMode == value)
				return;
			_OverwriteMode = value;
			Refresh();
		}
	}

	/// <summary>
	/// Keeps the caret visible when the view does not have the focus.
	/// </summary>
	public bool ForceVisible
	{
		get => _ForceVisible;
		set
		{
			if (_ForceVisible == value)
				return;
			_ForceVisible = value;
			Refresh();
		}
	}

	public Size Size => new Size(_OverwriteMode ? TextRenderer.MeasureText("W", Owner.Font, Size.Empty, TextFormatFlags.NoPadding).Width : 2, Owner.LineHeight);

	protected bool CanShow => caretEnabledFlag && Owner.IsHandleCreated && (Owner.Focused || _ForceVisible);

	public void SetPosition(Point pt)
	{
		Position = pt;
		if (IsShown && CanShow)
			MoveCaret(pt);
	}

	public void Show()
	{
		IsShown = true;
		if (CanShow)
			ShowCaret(Position, Size);
		else
			HideCaret();
	}

	public void Hide()
	{
		IsShown = false;
		HideCaret();
	}

	void Refresh()
	{
		if (IsShown)
		{
			HideCaret();
			Show();
		}
	}

	protected abstract void ShowCaret(Point position, Size size);
	protected abstract void MoveCaret(Point position);
	protected abstract void HideCaret();
}
