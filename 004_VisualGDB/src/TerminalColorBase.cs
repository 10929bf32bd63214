/*
 * A Windows Forms control that shows terminal output on top of a read-only text browser and
 * forwards input to a terminal view. The constructor creates a nested host that the view calls
 * back into for scrolling, caret moves, repaints and new buffer documents. When a buffer document
 * is activated, it sets both the browser's text and the per-line attribute document that coloring
 * and timestamps read. Painting asks for each line's color spans, which are built by merging runs
 * of equal cell attributes. Mouse events inside the text area go to the view first and reach the
 * browser's own handling only if left unhandled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ZalmeZa.Terminal;
using ZalmeZa.Editor.Coordinates;
using Dravidor.GUI.Portable.Abstractions;
using TextPosition = TextDocument.TextPosition;

/// <summary>
/// Windows Forms terminal emulator control
/// </summary>
public class TerminalColorBase : ReadonlyTextBrowser
{
	public readonly TerminalView View;
	EmulatorHost host;

	protected virtual void RingBell(){}
	public bool ForceLineAttributes;
	/// <summary>
	/// Attribute source for coloring and timestamps, set only by BufferDocument.Activate; it is
	/// null until then, so readers use null-conditional access.
	/// </summary>
	protected TerminalDocument Document;
	IContainer components;
	public bool CopyOnSelect = true;
	/// <summary>
	/// One format string serves both drawing the timestamps and measuring the margin width, so
	/// changing it changes both.
	/// </summary>
	public string TimestampFormat = "HH:mm:ss";

	/// <summary>
	/// Instantiates the terminal control.
	/// </summary>
	public TerminalColorBase()
	{
		InitializeComponent();
		RenderEnabled = true;
		ceilVisibleCount = false;
		// The EmulatorHost constructor stores itself in the host field, so host is set before
		// CreateView runs.
		View = CreateView(new EmulatorHost(this));

		ClearMarginItems();
		AddMarginItem(new TimestampMarginRenderer(this));

		// InitializeComponent already set this; while it stays true, the host reports that line
		// attributes are needed only if ForceLineAttributes is set.
		LayoutSuspended = true;
	}

	/// <summary>
	/// This is called from the constructor, so an override runs before any derived constructor body
	/// has executed.
	/// </summary>
	protected virtual TerminalView CreateView(ITerminalHost a) { return new TerminalView(a); }

	public bool RenderEnabled
	{
		get
		{
			return CaretEnabled;
		}
		set
		{
			CaretEnabled = value;
		}
	}
	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		// View is null until the constructor assigns it, and a resize raised before that would
		// otherwise throw.
		if (View != null)
			View.UpdateAllLayout();
	}

	public Color TextColor
	{
		get { return textBrush.Color; }
		// The new brush is installed before the old one is disposed, then the view is invalidated
		// so existing text repaints in the new color.
		set { var old = textBrush; textBrush = new SolidBrush(value); old?.Dispose(); InvalidateView(); }
	}

	#region Colors

	SolidBrush textBrush = new SolidBrush(Color.White);
	SolidBrush backBrush = new SolidBrush(Color.Black);
	ColorBrushes colorBrushes = new ColorBrushes(TerminalColors.PuTTY);
	public override Color BackColor
	{
		get
		{
			return base.BackColor;
		}
		// Keeps backBrush in step with BackColor; CreateColorSpan uses it as the fallback
		// foreground for swapped (XOR) cells.
		set
		{
			base.BackColor = value;
			var old = backBrush;
			backBrush = new SolidBrush(value);
			old?.Dispose();
		}
	}
	/// <summary>
	/// Color of the separator lines
	/// </summary>
	public Brush IndicatorBrush = Brushes.DarkGray;

	public void SetColorScheme(TerminalColors a) { colorBrushes = new ColorBrushes(a); }
	/// <summary>
	/// Builds the span [x, y) with y exclusive. Example with bright colors off: ForeColor 2,
	/// BackColor 0 and XORColors gives foreground Normal[1] and background null. After the swap,
	/// the null foreground becomes backBrush and the background is Normal[1]. BreakAfter is true
	/// only when the cell's link target exists and is valid.
	/// </summary>
	ColorSpan CreateColorSpan(int x, int y, CellAttributes a)
	{
		Brush foreground;

		// Color index 0 with bright colors allowed means the control's own TextColor rather than a
		// scheme entry.
		if (a.ForeColor == 0 && a.AllowBrightColors)
			foreground = textBrush;
		else
			foreground = colorBrushes.GetBrush(a.ForeColor, a.AllowBrightColors);

		Brush background = colorBrushes.GetBrush(a.BackColor, false);


		if (a.XORColors)
		{
			var tmp = foreground;
			foreground = background;
			background = tmp;

			if (foreground == null) foreground = backBrush;
			if (background == null) background = defaultColoring[0].Foreground;
		}

		var overrideInfo = a.Extension as BrushOverrideInfo;
		if (overrideInfo != null && overrideInfo.OverrideBrush != null)
			foreground = overrideInfo.OverrideBrush;

		return new ColorSpan() { Foreground = foreground, Background = background, Start = x, End = y, BreakAfter = a.Link.Target?.IsValid ?? false };
	}

	/// <summary>
	/// Walks the cells and closes a span each time the attributes change. Example: cells [A, A, B]
	/// with A unlike the starting default give [0,2) for A and, after the loop, [2,3) for B. Runs
	/// whose attributes report IsInvalid produce no span, and null is returned when no span was
	/// made.
	/// </summary>
	protected override ColorSpan[] GetLineColoringInfo(int line)
	{
		LineInfo info = Document?.GetAttributes(line) ?? default(LineInfo);

		// A horizontal-rule line is drawn as one span over the whole line, using the separator
		// brush and no background.
		if (info.IsHR)
			return new ColorSpan[] { new ColorSpan() { Start = 0, End = int.MaxValue, Foreground = IndicatorBrush } };

		if (info.Cells == null || info.Cells.Length == 0)
			return null;
		else
		{
			CellAttributes current = default(CellAttributes);
			int start = 0;
			List<ColorSpan> spans = null;
			for (int i = 0; i < info.Cells.Length; i++)
				if (!current.AreAttributesEqual(info.Cells[i]))
				{
					if (!current.IsInvalid)
					{
						if (spans == null)
							spans = new List<ColorSpan>();
						spans.Add(CreateColorSpan(start, i, current));
					}

					current = info.Cells[i];
					start = i;
				}
			// The last run has no following change to close it, so it ends at the cell count.
			if (!current.IsInvalid)
			{
				if (spans == null)
					spans = new List<ColorSpan>();
				spans.Add(CreateColorSpan(start, info.Cells.Length, current));
			}

			if (spans == null)
				return null;
			return spans.ToArray();
		}
	}

	#endregion


	public int EditorWidth { get { return Width - TextBounds.Width; } }

	protected override void OnPaint(PaintEventArgs e)
	{
		try
		{
			base.OnPaint(e);
		}
		catch { }
	}

	#region Mouse Handling
	/// <summary>
	/// If the view handles the release, base handling and copy-on-select are skipped. Otherwise the
	/// selection made by the base class is copied once the left button is released.
	/// </summary>
	protected override void OnMouseUp(MouseEventArgs e)
	{
		if (TextBounds.Contains(e.Location))
		{
			InputEvents.MouseButtonEvent args = new InputEvents.MouseButtonEvent(PointToPosition(e.Location), GetMouseButton(e), PortableKeyboard.GetCurrentKeyModifiers(), true);
			View.HandleMouse(args);
			if (args.Handled)
				return;
		}

		base.OnMouseUp(e);
		if (e.Button == MouseButtons.Left && HasSelection && CopyOnSelect)
			CopySelection(true);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		if (TextBounds.Contains(e.Location))
		{
			var args = new InputEvents.MouseButtonEvent(PointToPosition(e.Location), GetMouseButton(e), PortableKeyboard.GetCurrentKeyModifiers(), false);
			View.HandleMouse(args);
			if (args.Handled)
				return;
		}

		// A middle click pastes and then still falls through to the base handler.
		if (e.Button == MouseButtons.Middle)
			PasteClipboard();

		base.OnMouseDown(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (TextBounds.Contains(e.Location))
		{
			var args = new InputEvents.MouseMoveEvent(PointToPosition(e.Location), PortableKeyboard.GetCurrentKeyModifiers());
			View.HandleMouse(args);
			if (args.Handled)
				return;
		}
		base.OnMouseMove(e);
	}

	protected override void OnMouseWheel(MouseEventArgs e)
	{
		if (TextBounds.Contains(e.Location))
		{
			var args = new InputEvents.MouseWheelEvent(PointToPosition(e.Location), PortableKeyboard.GetCurrentKeyModifiers(), e.Delta);
			View.HandleMouse(args);
			if (args.Handled)
				return;
		}
		base.OnMouseWheel(e);
	}

	static MouseButton2 GetMouseButton(MouseEventArgs e)
	{
		switch (e.Button)
		{
			case MouseButtons.Left:
				return MouseButton2.Left2;
			case MouseButtons.Right:
				return MouseButton2.Right2;
			case MouseButtons.Middle:
				return MouseButton2.Middle2;
			default:
				return MouseButton2.None;
		}
	}
	/// <summary>
	/// Converts a pixel point to browser line and column, then through the view into terminal
	/// coordinates; a point outside any text yields a default LineCursor.
	/// </summary>
	protected LineCursor PointToPosition(Point a)
	{
		var position = GetPositionAt(a, false);
		if (!position.IsValid)
			return default(LineCursor);
		var coordinates = new SourceCoordinates(position.Line, position.Column);
		return View.FromTerminalCoordinates(coordinates);
	}
	#endregion

	/// <summary>
	/// The line endings in the copied text are chosen through the view's FileNameMapping.
	/// </summary>
	protected override string GetTextBetween(TextPosition a, TextPosition b) { return base.Document.GetTextBetween(a, b, new TextDocument.LineEndingSelector(View.FileNameMapping)); }
	/// <summary>
	/// Does nothing on an empty buffer. Otherwise it selects from the start of the first line to
	/// the end of the last line, with Index serving as the line count.
	/// </summary>
	public void Backspace()
	{
		if (base.Document.Index == 0)
			return;

		SetSecondaryCursor(new TextPosition(base.Document.GetLineText(base.Document.Index - 1).Length, base.Document.Index - 1));
		SetSelection(true, new TextPosition(0, 0));
	}
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	#region Component Designer generated code
	private void InitializeComponent()
	{
		this.SuspendLayout();
		//
		// TerminalColorBase
		//
		this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
		this.BackColor = System.Drawing.Color.Black;
		this.ColumnMode = true;
		this.ForeColor = System.Drawing.Color.LightGray;
		this.SelectionDisabled = true;
		this.LayoutSuspended = true;
		this.HorizontalScrollVisible = false;
		this.Name = "TerminalEmulatorControl";
		this.HighlightBinary = true;
		this.ResumeLayout(false);
	}
	#endregion

	/// <summary>
	/// Adapter that the terminal view drives; each member forwards to the owning control, and the
	/// constructor registers itself in owner.host.
	/// </summary>
	class EmulatorHost : ITerminalHost
	{
		TerminalColorBase owner;
		public bool HScrollVisible { set { owner.HorizontalScrollVisible = value; } }
		public bool HideCursor { set { owner.CaretHidden = value; } }
		public EmulatorHost(TerminalColorBase tb) { owner = tb; tb.host = this; }

		public int VisibleLines { get { return owner.visibleLines; } }
		public int VisibleColumns { get { return owner.visibleColumns; } }
		public int LineOffset
		{
			get { return owner.TopLine; }
			set { owner.TopLine = value; }
		}

		/// <summary>
		/// Line attributes are needed when forced, or when layout is not suspended.
		/// </summary>
		public bool NeedsLineAttributes { get { return owner.ForceLineAttributes || !owner.LayoutSuspended; } }
		public IEditableDocument2 CreateEmptyDocument(TerminalDocument a)
		{
			return new BufferDocument(this, new TextEditor(), a);
		}

		/// <summary>
		/// The flags may be combined and are applied in a fixed order: invalidate, then
		/// recalculate, then reset.
		/// </summary>
		public void Update(ITerminalHost.UpdateFlags a)
		{
			if ((a & ITerminalHost.UpdateFlags.Invalidate) != 0)
				owner.InvalidateView();
			if ((a & ITerminalHost.UpdateFlags.Recalculate) != 0)
				owner.RecalculateLayout();
			if ((a & ITerminalHost.UpdateFlags.Reset) != 0)
				owner.ResetLayout();
		}

		public void RequestForcibleCursorUpdating()
		{
			owner.ForceNextMove();
		}

		/// <summary>
		/// Clearing the whole input collapses the selection to the default position; otherwise it
		/// collapses onto the current anchor.
		/// </summary>
		public void ClearSelection(bool wholeInput)
		{
			if (wholeInput)
				owner.SetSelection(false, default(TextPosition));
			else
				owner.SetSelection(false, owner.SelectionAnchor);
		}

		public void OnLineLengthIncreased(int line) { owner.MeasureLineWidth(line); }

		public void MoveCaret(SourceCoordinates a)
		{
			// TextPosition takes the column first and the line second, the reverse of
			// SourceCoordinates.
			TextPosition position = new TextPosition(a.CharOffset, a.Line);
			owner.MoveCursorTo(position, CursorMoveHint.Unspecified);
		}

		public void Beep() { owner.RingBell(); }
		/// <summary>
		/// While the terminal tracks the mouse, the context menu is removed and an arrow cursor is
		/// shown. Disposing the result restores the saved menu and sets the IBeam cursor.
		/// </summary>
		public IDisposable BeginTrackingMouse()
		{
			ContextMenuStrip menu = owner.ContextMenuStrip;
			owner.ContextMenuStrip = null;
			owner.Cursor = Cursors.Arrow;
			return new ActionDisposable(() =>
			{
				owner.Cursor = Cursors.IBeam;
				owner.ContextMenuStrip = menu;
			});
		}

		/// <summary>
		/// Pairs a text buffer with its attribute document, so that Activate switches the displayed
		/// text and its coloring together.
		/// </summary>
		class BufferDocument : IEditableDocument2
		{
			readonly EmulatorHost host;
			public TextEditor Buffer;
			readonly TerminalDocument attributes;

			public BufferDocument(EmulatorHost listener, TextEditor window, TerminalDocument lineAttributes)
			{ host = listener; Buffer = window; attributes = lineAttributes; }
			public int LineCount { get { return Buffer.Index; } }

			public void ReplaceLineSubstring(SourceCoordinates c, int rangeLength, string newText)
			{ Buffer.ReplaceInLine(c.Line, c.CharOffset, rangeLength, newText, TextDocument.LineEnding.CarriageReturnLineFeed); }
			public void RemoveLines(int firstLine, int lineCount) { Buffer.RemoveLines(firstLine, lineCount); }

			public void InsertText(SourceCoordinates a, string newText)
			{
				TextPosition position = new TextPosition(a.CharOffset, a.Line);
				Buffer.InsertText(position, newText, false);
			}

			public void ResetContent() { ((ILineRefresher)Buffer).Clear(); }
			public string GetLine(int i) { return Buffer.GetLineText(i); }
			/// <summary>
			/// Writes at line Index, one past the last existing line, with a zero-length replace at
			/// column 0.
			/// </summary>
			public void AppendLine(string _line) { Buffer.ReplaceInLine(Buffer.Index, 0, 0, _line, TextDocument.LineEnding.CarriageReturnLineFeed); }
			public void Activate()
			{
				host.owner.Document = attributes;
				host.owner.SetDocument(Buffer);
			}
		}
	}

	/// <summary>
	/// Scheme color indexes are 1-based; index 0 means no scheme brush.
	/// </summary>
	class ColorBrushes
	{
		public Brush[] NormalBrushes;
		public Brush[] BrightBrushes;

		static Color ToColor(TerminalColor a)
		{
			return Color.FromArgb(a.Red, a.Green, a.Blue);
		}

		public ColorBrushes(TerminalColors a)
		{
			NormalBrushes = new Brush[a.Normal.Length];
			BrightBrushes = new Brush[a.Bright.Length];
			for (int i = 0; i < a.Normal.Length; i++)
				NormalBrushes[i] = new SolidBrush(ToColor(a.Normal[i]));
			for (int i = 0; i < a.Bright.Length; i++)
				BrightBrushes[i] = new SolidBrush(ToColor(a.Bright[i]));
		}

		/// <summary>
		/// Example with 8 normal colors: a=1 gives NormalBrushes[0], a=8 gives [7], and a=0 or a=9
		/// gives null.
		/// </summary>
		public Brush GetBrush(byte a, bool bright)
		{
			Brush[] brushes = bright ? BrightBrushes : NormalBrushes;
			if (a == 0 || a > brushes.Length)
				return null;
			return brushes[a - 1];
		}
	}

	public class BrushOverrideInfo : CellAttributeExtension
	{
		public Brush OverrideBrush;
	}

	/// <summary>
	/// Draws each visible line's timestamp in the left margin.
	/// </summary>
	class TimestampMarginRenderer : ILabelLayout
	{
		const int c_leftMargin = 5;

		TerminalColorBase owner;
		StringFormat format;
		public TimestampMarginRenderer(TerminalColorBase a)
		{
			owner = a;
			format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
		}

		public void DrawLabel(Graphics e, Rectangle wndClientRect, SizeF charSize, int lineOffset, int topVisibleLine, int lines, ReadonlyTextBrowser terminalEmulatorControl)
		{
			using (SolidBrush timestampBrush = new SolidBrush(owner.ForeColor))
				for (int i = 0; i < lines; i++)
				{
					var attr = owner.Document?.GetAttributes(topVisibleLine + i) ?? default(LineInfo);
					// Lines without a recorded time are left blank.
					if (attr.Time == default(DateTime))
						continue;

					// Rows are placed by character height from the top of the rectangle; with a
					// height of 18, row 3 starts 54 pixels down.
					int y1 = (int)(wndClientRect.Top + i * charSize.Height);
					int y2 = y1 + (int)charSize.Height;

					string text = attr.Time.ToString(owner.TimestampFormat);
					e.DrawString(text, terminalEmulatorControl.Font, timestampBrush, Rectangle.FromLTRB(wndClientRect.Left, y1, wndClientRect.Right, y2), format);
				}

			// The separator line sits 5 pixels inside the right edge and uses the foreground color
			// at half alpha (128).
			using (var p = new Pen(Color.FromArgb(128, owner.ForeColor), 1))
				e.DrawLine(p, wndClientRect.Right - c_leftMargin, wndClientRect.Top, wndClientRect.Right - c_leftMargin, wndClientRect.Bottom);
		}

		public int MeasureWidth(ReadonlyTextBrowser terminalEmulatorControl, Graphics a, int lines)
		{
			// The width is the formatted current time measured in the control font, rounded up,
			// plus 10 pixels of padding.
			return (int)(Math.Ceiling(a.MeasureString(System.DateTime.Now.ToString(owner.TimestampFormat), terminalEmulatorControl.Font).Width)) + 10;
		}

		/// <summary>
		/// Every point in the margin counts as a hit.
		/// </summary>
		public bool HitTest(Point pt, ReadonlyTextBrowser terminalEmulatorControl, int lineOffset, int topVisibleLine, SizeF charSize, int lines) { return true; }
	}
}
