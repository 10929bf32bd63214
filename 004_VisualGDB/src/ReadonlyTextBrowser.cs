using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using Dravidor.GUI;

using TextPosition = TextDocument.TextPosition;

/// <summary>
/// Subclasses customise behaviour through virtual hooks such as GetLineColoringInfo,
/// GetHyperlinkAt, TryHandleDoubleClick, AdjustForVirtualLine, OnLinePainted and IsReadOnly. In
/// this class the only method that changes the document's text is PasteClipboard, and it returns at
/// once unless IsReadOnly is overridden to return false.
/// </summary>
public class ReadonlyTextBrowser: DpiAwareControl, IEditorHost
  {
 /// <summary>
 /// Every conversion between character index and display column goes through this value. Changing
 /// it through TabSize recalculates the layout, because the widths of lines that contain tabs
 /// change.
 /// </summary>
 private int tabSize = 4;

 /// <summary>
 /// Lines moved per wheel notch; OnMouseWheel multiplies it by wheelAcceleration while Control is
 /// held, so the default 3 becomes 30.
 /// </summary>
 private int verticalWheelStep = 3;

 /// <summary>
 /// Columns moved per wheel notch while Shift is held; the same Control acceleration applies.
 /// </summary>
 private int horizontalWheelStep = 3;

 private int wheelAcceleration = 10;

 /// <summary>
 /// When true, RecalculateLayout rounds the visible row and column counts up, so a partly shown
 /// last row or column counts as visible. ScrollIntoView then also scrolls when the target line
 /// sits on that partial last row.
 /// </summary>
 protected bool ceilVisibleCount = false;

 /// <summary>
 /// Number of whole (or, with ceilVisibleCount, partial) character columns in textBounds;
 /// RecalculateLayout never lets it drop below 1.
 /// </summary>
 protected int visibleColumns = 0;

 /// <summary>
 /// Number of screen rows in textBounds, never below 1 after RecalculateLayout; it is also the
 /// length of lineSlots and the row count of the paint markup grid.
 /// </summary>
 protected int visibleLines = 0;

 /// <summary>
 /// Pixels left between the last margin item and the start of text, unless NoGutter is set.
 /// </summary>
 private int gutterPadding = 5;

 /// <summary>
 /// When true, PaintLine underlines every fourth digit in a run of 0 and 1 characters, counting
 /// from the start of the run even when part of it is scrolled off to the left.
 /// </summary>
 private bool highlightBinary = false;

 private bool showLineNumbers = true;

 private bool showTabMarkers = false;

 /// <summary>
 /// Highlights keyed by the ids that SetHighlight hands out; OnPaint draws all of them before the
 /// selection, so the selection's foreground wins where they overlap.
 /// </summary>
 private Dictionary<int, Highlight2> highlights = new Dictionary<int, Highlight2>();

 /// <summary>
 /// Margin widgets from left to right. Each item's Top and Bottom hold its left and right pixel
 /// edges, which RecalculateLayout sets by stacking the items side by side.
 /// </summary>
 private List<MarginItem> marginItems = new List<MarginItem>();

 /// <summary>
 /// When true, the selected range runs from selectionAnchor to ActiveCursor; the anchor may come
 /// before or after the active end.
 /// </summary>
 protected bool selectionActive = false;

 /// <summary>
 /// In column mode the active end of the selection is secondaryCursor rather than cursorPosition,
 /// clicks update secondaryCursor, and ScrollIntoView leaves the horizontal scroll position alone.
 /// </summary>
 private bool columnMode = false;

 /// <summary>
 /// Blocks moving the cursor by click, drag or navigation keys; selection anchors can still be set.
 /// </summary>
 private bool selectionDisabled = false;

 /// <summary>
 /// While true, margin items are neither measured, drawn nor hit-tested, so the text starts at the
 /// gutter padding.
 /// </summary>
 private bool layoutSuspended = false;

 /// <summary>
 /// In centered mode the text area is a single row centred vertically, VerticalOffset always reads
 /// 0 and the vertical scroll maximum is at most 1.
 /// </summary>
 private bool centeredMode = false;

 private bool horizontalScrollDisabled = false;

 private bool noGutter;

 /// <summary>
 /// Holds the last measured cell size together with the font, format and control width it was
 /// measured with; RecalculateLayout measures again only when one of the three differs.
 /// </summary>
 private MeasureCache measureCache;

 /// <summary>
 /// Line store for everything shown. Its Index property is the number of lines and is read as the
 /// line count throughout.
 /// </summary>
 private TextEditor document = new TextEditor();

 /// <summary>
 /// Pixel rectangle for the text: right of the margins and gutter, left of the vertical scroll bar
 /// and above the horizontal one.
 /// </summary>
 private Rectangle textBounds;

 /// <summary>
 /// Width in display columns of the widest line, with tabs expanded. The value -1 marks it as
 /// unknown, and RecalculateLayout then computes it for the whole document.
 /// </summary>
 private int maxLineWidth = -1;

 /// <summary>
 /// Chooses how scroll limits are set. When true, Maximum is the full row or column count and
 /// LargeChange a page, which in WinForms limits the bar's value to Maximum minus LargeChange plus
 /// 1. When false, Maximum is already the last offset that fills a page.
 /// </summary>
 public bool ScrollFromTop = true;

 /// <summary>
 /// Display column kept while moving vertically, so the cursor returns to it on longer lines. For
 /// example, moving down from column 20 through a five-character line lands at 5, and the next long
 /// line brings it back to 20. -1 means no column is remembered.
 /// </summary>
 private int preferredColumn = -1;

 /// <summary>
 /// Double-click interval in milliseconds, read from the system at construction.
 /// </summary>
 private readonly int doubleClickTime;

 /// <summary>
 /// Time of the last left click in the text or margin, used to recognise a second click as a double
 /// click.
 /// </summary>
 private DateTime lastClickTime;

 /// <summary>
 /// Time of the last recognised double click; a further click within doubleClickTime counts as a
 /// triple click.
 /// </summary>
 private DateTime lastDoubleClickTime;

 /// <summary>
 /// A double click is recognised only when the second click lands on exactly the same pixel as the
 /// first.
 /// </summary>
 private Point lastClickLocation;

 protected Pen highlightPen = Pens.Black;

 public Brush GutterBrush = new SolidBrush(SystemColors.ButtonFace);

 public Brush DimBrush = Brushes.DarkGray;

 /// <summary>
 /// Both bars sit behind IDockableSlider so ReplaceScrollBars can swap in other implementations;
 /// their ValueChanged events drive RebuildLineSlots.
 /// </summary>
 private IDockableSlider verticalScrollBar = new ScrollBarAdapter(new VScrollBar());

 private IDockableSlider horizontalScrollBar = new ScrollBarAdapter(new HScrollBar());

 /// <summary>
 /// One-shot flag that makes SetCursorPosition run its full update even when the target equals the
 /// current position; SetCursorPosition clears it afterwards.
 /// </summary>
 private bool forceNextMove;
 private TerminalStyle style = new TerminalStyle();

 /// <summary>
 /// Primary caret position in characters, not display columns; in stream mode it is also the active
 /// end of the selection.
 /// </summary>
 private TextPosition cursorPosition;

 private TextPosition selectionAnchor;

 /// <summary>
 /// Active end of the selection in column mode; set directly, without repaint or event, through
 /// SetSecondaryCursor.
 /// </summary>
 private TextPosition secondaryCursor;

 /// <summary>
 /// Size of one character cell, measured from a single "M". All pixel maths treats the text as a
 /// grid of these cells.
 /// </summary>
 private SizeF charSize;

 /// <summary>
 /// Hyperlink under the mouse as found by OnMouseMove; a left click while it is set runs its action
 /// instead of moving the cursor.
 /// </summary>
 private Hyperlink2 hoveredHyperlink;

 /// <summary>
 /// When true, PaintLine extends the background of the last coloured span on a row to the right
 /// edge of the text area.
 /// </summary>
 private bool fillRowRemainder = false;

 /// <summary>
 /// Last id given out by SetHighlight; ids start at 1 and only increase, so -1 can mean "new
 /// highlight".
 /// </summary>
 private int lastHighlightId = 0;

 /// <summary>
 /// Set when a resize arrived while resizeDeferred was true; clearing ResizeDeferred replays one
 /// resize.
 /// </summary>
 protected bool resizePending = false;

 protected bool resizeDeferred = false;

 /// <summary>
 /// Word characters for IsWordChar: the ASCII letters, digits and underscore.
 /// </summary>
 public const string WordCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_";

 /// <summary>
 /// A single span covering every character index. PaintLine falls back to it when no coloring is
 /// given or the given spans run out, and OnForeColorChanged swaps in the new foreground brush.
 /// </summary>
 protected ColorSpan[] defaultColoring = new ColorSpan[] { new ColorSpan(0, int.MaxValue, Brushes.Black) };

 /// <summary>
 /// Collects consecutive characters of the same style so PaintLine draws them with one DrawString
 /// call per run.
 /// </summary>
 private RunBuffer runBuffer = new RunBuffer();

 /// <summary>
 /// One entry per visible row, filled by RebuildLineSlots; each holds the document line shown
 /// there, or the virtual line inserted after it, or -1 past the end.
 /// </summary>
 private LineSlot[] lineSlots;

 /// <summary>
 /// Document line of the first real row in view, set by RebuildLineSlots; rows above it may show
 /// virtual lines of an earlier line.
 /// </summary>
 private int firstVisibleLine;

 /// <summary>
 /// Document line of the last real row in view; TryGetVisibleRow and InvalidateLine treat lines
 /// outside first..last as off screen.
 /// </summary>
 private int lastVisibleLine;

 /// <summary>
 /// Line just before the view, returned by GetPreviousLine when the given line has no real row on
 /// screen.
 /// </summary>
 private int lineBeforeView;

 /// <summary>
 /// Line just after the last one placed in the view, returned by GetNextLine when stepping off the
 /// bottom.
 /// </summary>
 private int lineAfterView;

 /// <summary>
 /// Typographic format used for both measuring and drawing, so drawn characters line up with the
 /// measured cell width.
 /// </summary>
 internal readonly StringFormat textFormat = new StringFormat(StringFormat.GenericTypographic);

 /// <summary>
 /// Platform-specific caret chosen in the constructor; it is null until then, which is why
 /// UpdateCaret checks for null.
 /// </summary>
 private CaretBase caret;

 /// <summary>
 /// This list object is shared with layoutComposite, so providers added to it later take part in
 /// the next layout pass without further registration.
 /// </summary>
 public List<ILayoutProvider> LayoutProviders = new List<ILayoutProvider>();

 public double ScaleFactor = 0.0;

 /// <summary>
 /// Number of steps GetFlashRect divides the growth from the word rectangle to the client edges
 /// into.
 /// </summary>
 private const int FlashSteps = 10;

 /// <summary>
 /// Single provider that combines all LayoutProviders; every row and line calculation goes through
 /// it.
 /// </summary>
 private ILayoutProvider layoutComposite;

 /// <summary>
 /// Counts down from 16 on each flash timer tick; DrawFlash draws rings for values 0 to FlashSteps,
 /// and normal painting resumes at 0.
 /// </summary>
 private int flashCounter;

 /// <summary>
 /// Picture of the control taken when a flash starts; while it is set, OnPaint draws it plus the
 /// flash rings instead of the text.
 /// </summary>
 private Bitmap flashSnapshot;

 /// <summary>
 /// Pixel rectangle around the word at the cursor that the flash rings close in on.
 /// </summary>
 private Rectangle flashRect;

 private Rectangle highlightBounds;

 /// <summary>
 /// When true, UpdateCaret positions the caret but does not show it.
 /// </summary>
 private bool caretHidden;

 /// <summary>
 /// Set to the left button when a mouse-down has already handled a double or triple click, so
 /// OnMouseMove does not treat the following drag as extending the selection; OnMouseUp clears it.
 /// </summary>
 private MouseButtons suppressedDragButton;

 private IContainer components;

 private System.Windows.Forms.Timer flashTimer;

 /// <summary>
 /// Win32 call for the system double-click time; where it is unavailable the constructor's catch
 /// falls back to 500 ms.
 /// </summary>
 [DllImport("User32.dll", EntryPoint = "GetDoubleClickTime")]
 private static extern int GetDoubleClickTime();

 /// <summary>
 /// Central cursor update. It returns early when the position is unchanged unless ForceNextMove was
 /// called. Layout providers may change the layout in response to the new position, so layout is
 /// rebuilt before NormalizePosition reads the line slots. The order is: normalise, raise
 /// CursorMoved with the old position, scroll the new position into view, then move the caret.
 /// </summary>
 protected virtual void SetCursorPosition(TextPosition position, CursorChangeSource source, CursorMoveHint hint = CursorMoveHint.Unspecified)
  {
   if (this.cursorPosition == position && !this.forceNextMove)
     return;
   if (this.layoutComposite.ApplyEditAt(position.Line, position.Column))
     this.RecalculateLayout();
   TextPosition oldPosition = this.cursorPosition;
   this.cursorPosition = this.NormalizePosition(position);
   this.OnCursorMoved(oldPosition, this.cursorPosition, this.selectionActive, source);
   this.EnsureVisible(this.cursorPosition);
   this.UpdateCaret();
   this.forceNextMove = false;
  }

 /// <summary>
 /// Moves the cursor as a user action; the selection is not touched, so a selection that is active
 /// stays anchored where it was.
 /// </summary>
 public void MoveCursorTo(TextPosition position, CursorMoveHint hint = CursorMoveHint.Unspecified)
  {
   this.SetCursorPosition(position, CursorChangeSource.User, hint);
  }

 /// <summary>
 /// Sets only the selection anchor and flag; the active end stays wherever the cursor is.
 /// </summary>
 public void SetSelection(bool active, TextPosition anchor)
  {
   this.UpdateSelection(active, anchor, CursorChangeSource.User);
  }

 /// <summary>
 /// Cell height rounded up to whole pixels, so a measured 18.4 gives 19.
 /// </summary>
 public int LineHeight
  {
   get
    {
     return (int)Math.Ceiling((double)this.charSize.Height);
    }
  }

 /// <summary>
 /// Setting it rebuilds the layout, because display columns, the widest line and the scroll range
 /// all depend on it.
 /// </summary>
 public int TabSize
  {
   get
    {
     return this.tabSize;
    }
   set
    {
     this.tabSize = value;
     this.RecalculateLayout();
    }
  }

 /// <summary>
 /// Top row in screen rows, not document lines. It is clamped so the view never starts past the
 /// last full page: with 100 rows, 30 visible and the bar at 90, it reads 70. Writing it sets the
 /// scroll bar, whose ValueChanged rebuilds the line slots.
 /// </summary>
 private int VerticalOffset
  {
   get
    {
     if (this.centeredMode)
      return 0;
     return Math.Min(this.verticalScrollBar.Value, Math.Max(this.LineCount - this.visibleLines, 0));
    }
   set
    {
     this.verticalScrollBar.Value = value;
    }
  }

 internal TextEditor Document
  {
   get
    {
     return this.document;
    }
  }
 public TerminalStyle Style
  {
   get
    {
     return this.style;
    }
   set
    {
     this.style = value;
    }
  }

 public bool HighlightBinary
  {
   get
    {
     return this.highlightBinary;
    }
   set
    {
     this.highlightBinary = value;
     this.InvalidateView();
    }
  }

 /// <summary>
 /// Setting clamps the value to 0..Maximum of the vertical bar before storing it; reading goes
 /// through the page clamp of VerticalOffset.
 /// </summary>
 public int TopLine
  {
   get
    {
     return this.VerticalOffset;
    }
   set
    {
     if (value < 0)
      value = 0;
     if (value > this.verticalScrollBar.Maximum)
      value = this.verticalScrollBar.Maximum;
     this.VerticalOffset = value;
    }
  }

 /// <summary>
 /// Leftmost display column shown. Setting int.MaxValue scrolls to the far right, and
 /// HorizontalScrollDisabled forces 0. ScrollBar.Value throws for values outside Minimum..Maximum,
 /// and the catch leaves the column as it was in that case.
 /// </summary>
 protected int LeftColumn
  {
   get
    {
     return this.horizontalScrollBar.Value;
    }
   set
    {
     try
      {
       if (this.horizontalScrollDisabled)
        value = 0;
       if (value == int.MaxValue)
        value = Math.Max(0, this.horizontalScrollBar.Maximum - this.visibleColumns);
       this.horizontalScrollBar.Value = value;
      }
     catch (Exception)
      {
      }
    }
  }
 public int ScrollColumn
  {
   get
    {
     return this.LeftColumn;
    }
  }
 /// <summary>
 /// Makes the next SetCursorPosition do its full update even if the position does not change.
 /// </summary>
 protected void ForceNextMove()
  {
   this.forceNextMove = true;
  }

 public bool OverwriteMode
  {
   get
    {
     return this.caret.OverwriteMode;
    }
   set
    {
     this.caret.OverwriteMode = value;
    }
  }
 /// <summary>
 /// Setting also forces the caret visible while column mode is on.
 /// </summary>
 public bool ColumnMode
  {
   get
    {
     return this.columnMode;
    }
   set
    {
     this.columnMode = this.caret.ForceVisible = value;
    }
  }

 public void ForceCaretVisible()
  {
   this.caret.ForceVisible = true;
  }
 public bool SelectionDisabled
  {
   get
    {
     return this.selectionDisabled;
    }
   set
    {
     this.selectionDisabled = value;
    }
  }

 protected bool CaretEnabled
  {
   get
    {
     return this.caret.caretEnabledFlag;
    }
   set
    {
     this.caret.caretEnabledFlag = value;
    }
  }

 /// <summary>
 /// Toggling it rebuilds the layout, because margins are included or left out, and repaints.
 /// </summary>
 public bool LayoutSuspended
  {
   get
    {
     return this.layoutSuspended;
    }
   set
    {
     this.layoutSuspended = value;
     this.RecalculateLayout();
     this.InvalidateView();
    }
  }

 public bool CenteredMode
  {
   get
    {
     return this.centeredMode;
    }
   set
    {
     this.centeredMode = value;
     this.RecalculateLayout();
     this.InvalidateView();
    }
  }

 /// <summary>
 /// Setting it also resets the view to column 0.
 /// </summary>
 public bool HorizontalScrollDisabled
  {
   get
    {
     return this.horizontalScrollDisabled;
    }
   set
    {
     this.horizontalScrollDisabled = value;
     this.LeftColumn = 0;
    }
  }

 /// <summary>
 /// Only acts on a real change. Turning it on appends a new line-number margin after any existing
 /// items; turning it off removes the first LineNumberMargin found. The loop breaks right after
 /// Remove, so the list is not changed while it is still being enumerated.
 /// </summary>
 public bool ShowLineNumbers
  {
   get
    {
     return this.showLineNumbers;
    }
   set
    {
     if (value != this.showLineNumbers)
      {
       if (value)
        AddMarginItem(new LineNumberMargin(this));
       else
        {
         foreach (MarginItem t in marginItems)
          if (t.Widget is LineNumberMargin)
           {
            marginItems.Remove(t);
            break;
           }
        }
       RecalculateLayout();
      }
     this.showLineNumbers = value;
    }
  }

 /// <summary>
 /// Number of document lines, not screen rows; folded or virtual lines do not change it.
 /// </summary>
 public int LineCount
  {
   get
    {
     return this.document.Index;
    }
  }

 public TextPosition SelectionAnchor
  {
   get
    {
     return this.selectionAnchor;
    }
  }

 /// <summary>
 /// The selection's moving end: secondaryCursor in column mode, otherwise cursorPosition.
 /// </summary>
 public TextPosition ActiveCursor
  {
   get
    {
     if (this.ColumnMode)
      return this.secondaryCursor;
     return this.cursorPosition;
    }
  }

 public TextPosition CursorPosition
  {
   get
    {
     return this.cursorPosition;
    }
  }

 /// <summary>
 /// Compares the character index with the line length, so a cursor after the last character of the
 /// line reads true whatever tabs it holds.
 /// </summary>
 public bool CursorAtLineEnd
  {
   get
    {
     return this.document.GetLineText(this.cursorPosition.Line).Length == this.cursorPosition.Column;
    }
  }

 public bool HasSelection
  {
   get
    {
     return this.selectionActive;
    }
  }

 /// <summary>
 /// Returns LineRange(0, -1), whose Count is 0, when there is no selection or it is empty.
 /// Otherwise the range runs from the earlier end's line to the later end's line, whichever of
 /// anchor and active cursor comes first.
 /// </summary>
 public LineRange SelectedLines
  {
   get
    {
     if (!this.selectionActive || this.ActiveCursor == this.SelectionAnchor)
      return new LineRange(0, -1);
     if (this.ActiveCursor < this.SelectionAnchor)
      return new LineRange(this.ActiveCursor.Line, this.SelectionAnchor.LineIndex);
     return new LineRange(this.SelectionAnchor.Line, this.ActiveCursor.LineIndex);
    }
  }

 /// <summary>
 /// Pixel rectangle of the text area as last computed by RecalculateLayout.
 /// </summary>
 protected Rectangle TextBounds
  {
   get
    {
     return this.textBounds;
    }
  }

 protected SizeF CharCellSize
  {
   get
    {
     return this.charSize;
    }
  }

 /// <summary>
 /// The order of steps matters. The line-number margin and layoutComposite must exist before the
 /// first RecalculateLayout, because that call measures margins and RebuildLineSlots uses the
 /// composite. RecalculateLayout also creates the window handle through Graphics.FromHwnd. The
 /// caret is created afterwards, so the UpdateCaret inside that first layout returns at once on the
 /// null caret.
 /// </summary>
 public ReadonlyTextBrowser()
  {
   this.InitializeComponent();
   this.AddMarginItem(new LineNumberMargin(this));
   this.layoutComposite = new LayoutComposite(this.LayoutProviders);
   // Turns on owner drawing with double buffering, so OnPaint draws everything and no background
   // erase shows through.
   this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
   this.verticalScrollBar.Register(this, DockStyle.Right);
   this.horizontalScrollBar.Register(this, DockStyle.Bottom);
   RecalculateLayout();
   this.verticalScrollBar.ValueChanged += OnScrollBarValueChanged;
   this.horizontalScrollBar.ValueChanged += OnScrollBarValueChanged;
   // Unix and macOS get a caret drawn by the control, and every other platform gets the Windows
   // caret.
   switch (Environment.OSVersion.Platform)
    {
     case PlatformID.Unix:
     case PlatformID.MacOSX:
      this.caret = new UnixCaret(this);
      break;
     default:
      this.caret = new WindowsCaret(this);
      break;
    }
   try
    {
     this.doubleClickTime = GetDoubleClickTime();
    }
   catch (Exception)
    {
     this.doubleClickTime = 500;
    }
  }
 /// <summary>
 /// Passing -1 marks the widest-line width as unknown. Otherwise the width only grows, and only
 /// when it is already known. For example, if it is 80 and the given line now spans 95 columns, it
 /// becomes 95. A line that got shorter does not shrink it.
 /// </summary>
 protected void MeasureLineWidth(int line)
  {
   if (line == -1)
    {
     this.maxLineWidth = -1;
     return;
    }
   if (this.maxLineWidth != -1)
    {
     int t = this.document.GetColumnAt(line, this.document.GetLineText(line).Length, this.TabSize);
     if (t > this.maxLineWidth)
      this.maxLineWidth = t;
    }
  }
 /// <summary>
 /// Does not recalculate layout by itself; callers run RecalculateLayout so the new item gets its
 /// horizontal extent.
 /// </summary>
 protected internal void AddMarginItem(ILabelLayout widget)
  {
   this.marginItems.Add(new MarginItem(widget));
  }
 protected internal void ClearMarginItems()
  {
   this.marginItems.Clear();
  }

 /// <summary>
 /// Rebuilds every derived layout value, in this order: cell size, margin extents, text rectangle,
 /// visible row and column counts, scroll limits, clamped scroll offsets, caret, and line slots.
 /// Anything that changes font, size, margins, document or providers has to call it.
 /// </summary>
 public void RecalculateLayout()
  {
   if (this.verticalScrollBar == null || this.horizontalScrollBar == null)
    return;
   // Measures the widest line of the whole document only when it is marked unknown;
   // MeasureLineWidth keeps it current otherwise.
   if (this.maxLineWidth == -1)
    this.maxLineWidth = this.document.GetMaxLineWidth(this.TabSize);
   Graphics g = null;
   try
    {
     // Measures a fresh cell only when the font, format or width differs from the cached ones; the
     // first call always measures because the cache starts empty.
     if (this.measureCache.MeasuredFont != this.Font || this.measureCache.MeasuredFormat != this.textFormat || this.measureCache.ControlWidth != this.Width)
      {
       if (g == null)
        g = Graphics.FromHwnd(this.Handle);
       this.measureCache.MeasuredSize = g.MeasureString("M", this.Font, this.Width, this.textFormat);
       this.measureCache.MeasuredFont = this.Font;
       this.measureCache.MeasuredFormat = this.textFormat;
       this.measureCache.ControlWidth = this.Width;
      }
     this.charSize = this.measureCache.MeasuredSize;
     int left = 0;
     // Margin items are placed side by side starting at x 0. For example, widths of 40 and 16 give
     // items spanning 0 to 40 and 40 to 56, and text then starts at 56 plus the 5-pixel gutter,
     // that is 61.
     if (!this.layoutSuspended && this.marginItems.Count > 0)
      {
       if (g == null)
        g = Graphics.FromHwnd(this.Handle);
       for (int i = 0; i < this.marginItems.Count; i++)
        {
         this.marginItems[i].Top = left;
         this.marginItems[i].Bottom = this.marginItems[i].Top + this.marginItems[i].Widget.MeasureWidth(this, g, this.document.Index);
         left = this.marginItems[i].Bottom;
        }
      }
     int VScrollWidth = this.verticalScrollBar.Visible ? this.verticalScrollBar.Width : 0;
     int HScrollHeight = this.horizontalScrollBar.Visible ? this.horizontalScrollBar.Height : 0;
     // NoGutter drops the padding so text starts right after the last margin.
     int leftAdjustment = this.NoGutter ? 0 : this.gutterPadding;
     if (this.centeredMode)
      {
       // Centres one row in the height left above the horizontal bar; with height 492, a bar of 17
       // and a cell of 18 the row starts at (492 − 17 − 18) / 2 = 228.
       int yAlign = (int)((this.ClientRectangle.Height - HScrollHeight - this.charSize.Height) / 2);
       this.textBounds = new Rectangle(this.ClientRectangle.Left + left + leftAdjustment, this.ClientRectangle.Top + yAlign, this.ClientRectangle.Width - (VScrollWidth + left + leftAdjustment), (int)this.charSize.Height);
      }
     else
      {
       this.textBounds = new Rectangle(this.ClientRectangle.Left + left + leftAdjustment, this.ClientRectangle.Top, this.ClientRectangle.Width - (VScrollWidth + left + leftAdjustment), this.ClientRectangle.Height - HScrollHeight);
      }
     int oldLinesCount = this.visibleLines;
     int oldCharsCount = this.visibleColumns;
     // With a 600-pixel area and 9.6-pixel cells there are 62.5 columns: rounding up gives 63,
     // rounding down 62.
     if (this.ceilVisibleCount)
      {
       this.visibleColumns = (int)Math.Ceiling(this.textBounds.Width / this.charSize.Width);
       this.visibleLines = (int)Math.Ceiling(this.textBounds.Height / this.charSize.Height);
      }
     else
      {
       this.visibleColumns = (int)Math.Floor(this.textBounds.Width / this.charSize.Width);
       this.visibleLines = (int)Math.Floor(this.textBounds.Height / this.charSize.Height);
      }
     if (this.visibleColumns < 1)
      this.visibleColumns = 1;
     if (this.visibleLines < 1)
      this.visibleLines = 1;
     // Subclasses are told only when the visible row or column count actually changed.
     if (this.visibleLines != oldLinesCount || this.visibleColumns != oldCharsCount)
      this.OnViewportChanged();
     // Total screen rows is the document's line count plus rows the providers insert minus lines
     // they hide, floored at 0.
     int possibleVOffset = this.document.Index;
     if (this.layoutComposite != null)
      possibleVOffset += this.layoutComposite.CountInsertedLines() - this.layoutComposite.CountHiddenLines();
     if (possibleVOffset < 0)
      possibleVOffset = 0;
     if (this.centeredMode && possibleVOffset > 1) possibleVOffset = 1;
     // Both branches give the same last reachable top row. For example, with 100 rows and 30
     // visible: when ScrollFromTop is true, Maximum is 100 and LargeChange 30, so the bar's value
     // stops at 71; otherwise Maximum is 71 directly.
     if (this.ScrollFromTop)
      {
       this.verticalScrollBar.Limits = new ScrollLimits() { Maximum = Math.Max(possibleVOffset, 0), LargeChange = this.visibleLines };
       this.horizontalScrollBar.Limits = new ScrollLimits() { Maximum = this.maxLineWidth, LargeChange = this.visibleColumns };
      }
     else
      {
       this.verticalScrollBar.Limits = new ScrollLimits() { Maximum = Math.Max(possibleVOffset - this.visibleLines + 1, 0), LargeChange = this.visibleLines };
       this.horizontalScrollBar.Limits = new ScrollLimits() { Maximum = Math.Max(this.maxLineWidth - this.visibleColumns + 1, 0), LargeChange = this.visibleColumns };
      }
     // The column offset may go two columns past the point where the widest line just fits, and
     // the current offset is pulled back when the document or area shrinks.
     int possibleHOffset = this.maxLineWidth - this.visibleColumns + 2;
     if (possibleHOffset < 0)
      possibleHOffset = 0;
     this.LeftColumn = Math.Min(this.LeftColumn, possibleHOffset);
     // The same clamp for the top row uses the plain line count, so after the document shrinks the
     // view does not start past its end.
     int possibleVOffset2 = this.document.Index - this.visibleLines + 2;
     if (possibleVOffset2 < 0)
      possibleVOffset2 = 0;
     this.VerticalOffset = Math.Min(this.VerticalOffset, possibleVOffset2);
     this.UpdateCaret();
     this.RebuildLineSlots();
    }
   finally
    {
     // The Graphics is created only if measuring was needed and is disposed even if layout throws.
     g?.Dispose();
    }
  }
 /// <summary>
 /// Called from RecalculateLayout after the visible row or column count changes and before the
 /// scroll limits are updated.
 /// </summary>
 protected virtual void OnViewportChanged()
  {
  }
 /// <summary>
 /// Hides the caret when the cursor's line or column is off screen. Otherwise it moves the caret to
 /// the cell's top-left pixel, shifted one pixel right when the cursor sits on a selection or
 /// highlight edge. The out value of TryGetVisibleRow is the cursor's display column.
 /// </summary>
 private void UpdateCaret()
  {
   if (this.caret == null)
    return;
   int vOffset;
   if (!this.TryGetVisibleRow(this.CursorPosition, out vOffset))
    {
     this.caret.Hide();
     return;
    }
   int horzOffset = 0;
   if (this.selectionActive)
    {
     if (this.CursorPosition.Line < this.selectionAnchor.Line && this.CursorPosition.Line == this.document.GetLineText(this.CursorPosition.Line).Length)
      horzOffset = 1;
     if (this.selectionAnchor < this.CursorPosition)
      horzOffset = 1;
     else if (this.selectionAnchor > this.CursorPosition)
      horzOffset = 1;
    }
   else
    {
     // With no selection, a cursor at the start or end of any highlight gets the same one-pixel
     // shift.
     foreach (Highlight2 range in this.highlights.Values)
      {
       if (range.End == this.cursorPosition)
        horzOffset = 1;
       else if (range.Start == this.cursorPosition)
        horzOffset = 1;
      }
    }
   Point pt = Point.Round(this.GetPointAt(vOffset, this.CursorPosition.Line));
   pt.Offset(horzOffset, 0);
   this.caret.SetPosition(pt);
   if (!this.caretHidden)
    this.caret.Show();
  }
 /// <summary>
 /// True only when the line lies between firstVisibleLine and lastVisibleLine and its display
 /// column lies in the horizontal window. The out value is that display column, set even when the
 /// column check fails.
 /// </summary>
 protected bool TryGetVisibleRow(TextPosition position, out int column)
  {
   column = 0;
   if (position.Line < this.firstVisibleLine || position.Line > this.lastVisibleLine)
    return false;
   column = this.document.GetColumnAt(position.Line, position.Column, this.TabSize);
   if (column < this.LeftColumn || column >= this.LeftColumn + this.visibleColumns)
    return false;
   return true;
  }
 /// <summary>
 /// Turns a display column into a pixel x, clamped to the visible window; with LeftColumn 10,
 /// column 15, a 9-pixel cell and text starting at 61, it gives 61 + 5 × 9 = 106.
 /// </summary>
 public float GetColumnX(int horzOffset)
  {
   int x = horzOffset - this.LeftColumn;
   if (x < 0)
    x = 0;
   if (x > this.visibleColumns)
    x = this.visibleColumns;
   return this.textBounds.Left + x * this.charSize.Width;
  }
 /// <summary>
 /// Pixel top of a screen row; row 3 with 18-pixel cells and text at the top edge is at y 54.
 /// </summary>
 private float GetRowY(int screenOffset)
  {
   return this.textBounds.Top + screenOffset * this.charSize.Height;
  }
 /// <summary>
 /// Finds the first slot whose LineIndex matches, so a line gets the y of its own row and never of
 /// the virtual rows that follow it; -1 means the line has no slot on screen.
 /// </summary>
 private float GetLineY(int lineIndex)
  {
   int yOffset = -1;
   for (int i = 0; i < this.lineSlots.Length; i++)
    if (this.lineSlots[i].LineIndex == lineIndex)
     {
      yOffset = i;
      break;
     }
   if (yOffset == -1)
    return -1;
   if (yOffset < 0)
    yOffset = 0;
   if (yOffset >= this.visibleLines)
    yOffset = this.visibleLines - 1;
   return this.GetRowY(yOffset);
  }
 protected PointF GetPointAt(int column, int line)
  {
   return new PointF(this.GetColumnX(column), this.GetLineY(line));
  }

 /// <summary>
 /// Clamps y into the text area and returns a row in 0..visibleLines−1; y 40 with 18-pixel cells
 /// gives row 2.
 /// </summary>
 private int GetRowAtY(float y)
  {
   y -= this.textBounds.Top;
   if (y < 0)
    y = 0;
   if (y > this.textBounds.Height)
    y = this.textBounds.Height;
   int result = (int)(y / this.charSize.Height);
   if (result >= this.visibleLines && this.visibleLines != 0)
    result = this.visibleLines - 1;
   return result;
  }
 /// <summary>
 /// Returns -1 for rows showing a virtual line; rows past the document end give their stored -1 as
 /// well.
 /// </summary>
 protected int GetLineAtY(float y)
  {
   int i = this.GetRowAtY(y);
   if (this.lineSlots[i].VirtualLine != null)
    return -1;
   return this.lineSlots[i].LineIndex;
  }
 /// <summary>
 /// Rounds to the nearest cell boundary, so a click in the right half of a cell lands after that
 /// character. An offset of 14 pixels with 9-pixel cells gives (14 + 4.5) / 9, which truncates to 2
 /// columns past LeftColumn.
 /// </summary>
 private int GetColumnAtX(float x)
  {
   x -= this.textBounds.Left;
   if (x < 0)
    x = 0;
   return this.LeftColumn + (int)((x + this.charSize.Width / 2) / this.charSize.Width);
  }
 /// <summary>
 /// Returns (-1, -1) for virtual rows, rows past the end, or, unless clampToLine is set, points
 /// beyond the line's text. With clampToLine, a column past the line is cut back to the line
 /// length, so clicking far right of a line places the cursor at its end.
 /// </summary>
 protected TextPosition GetPositionAt(Point point, bool clampToLine = false)
  {
   int lineIndex = this.GetLineAtY(point.Y);
   if (lineIndex == -1)
    return new TextPosition(-1, -1);
   TextPosition result;
   bool bEnd;
   // The display column under the point is converted back to a character index, so a click inside
   // a tab's span maps to the tab character.
   result = new TextPosition(this.document.GetIndexAtChecked(lineIndex, this.GetColumnAtX(point.X), this.TabSize, out bEnd), lineIndex);
   if (result.Line >= this.document.Index || (!clampToLine && bEnd))
    return new TextPosition(-1, -1);
   int lineLen = this.document.GetLineText(result.Line).Length;
   if (result.Column > lineLen)
    {
     if (clampToLine)
      result.Column = lineLen;
     else
      return new TextPosition(-1, -1);
    }
   return result;
  }
 /// <summary>
 /// Ignores points that resolve to no text, such as virtual rows.
 /// </summary>
 private void MoveCursorToPoint(Point point)
  {
   TextPosition position = this.GetPositionAt(point, true);
   if (position.IsValid)
    this.MoveCursorTo(position, CursorMoveHint.Unspecified);
  }
 /// <summary>
 /// Returns the run of leading spaces and tabs: "\t  foo" gives "\t  ", and a blank line gives the
 /// whole line.
 /// </summary>
 public virtual string GetTabPrefixOfLine(int line)
  {
   string str = this.Document.GetLineText(line);
   int i = 0;
   for (; i < str.Length; i++)
    if (str[i] != ' ' && str[i] != '\t')
     break;
   return str.Substring(0, i);
  }
 /// <summary>
 /// Returns null for a line past the document end instead of asking the document.
 /// </summary>
 public string GetLineText(int line)
  {
   if (line >= this.document.Index)
    return null;
   return this.document.GetLineText(line);
  }
 /// <summary>
 /// Maps display column n on the line back to a character index using the current tab size.
 /// </summary>
 public int GetCharIndex(int line, int n)
  {
   return this.document.GetIndexAt(line, n, this.TabSize);
  }
 /// <summary>
 /// Maps character index n on the line to its display column with tabs expanded.
 /// </summary>
 public int GetVisualColumn(int line, int n)
  {
   return this.document.GetColumnAt(line, n, this.TabSize);
  }
 /// <summary>
 /// Non-centring scroll; the result tells the caller whether it scrolled and so needs a full
 /// repaint.
 /// </summary>
 private bool EnsureVisible(TextPosition position)
  {
   return this.ScrollIntoView(position, false);
  }
 /// <summary>
 /// A line above the view becomes the top row. A line below it lands on the second-to-last row:
 /// with screen row 50 and 30 visible rows the top becomes 22, placing the line at row 28 of 0..29.
 /// Horizontally, a column at or past the last visible one is placed second from the right edge:
 /// column 100 with 80 visible columns scrolls to 22.
 /// </summary>
 private bool ScrollIntoView(TextPosition position, bool center)
  {
   int first = this.firstVisibleLine;
   int last = this.lastVisibleLine;
   int idx = this.LeftColumn;
   int idx2 = idx + this.visibleColumns - 1;
   bool scrolledVertically = true;
   if (!center)
    {
     if (position.Line < first)
      this.TopLine = this.GetRowOffsetOfLine(position.Line);
     else if (position.Line > last || (this.ceilVisibleCount && position.Line == last && this.GetRowOfLine(position.Line) >= this.visibleLines - 1))
      this.TopLine = this.GetRowOffsetOfLine(position.Line) - this.visibleLines + 2;
     else
      scrolledVertically = false;
    }
   else
    {
     // Centring puts the line half a page down, floored at the document top.
     int firstLine = this.GetRowOffsetOfLine(position.Line) - this.visibleLines / 2;
     if (firstLine < 0)
      firstLine = 0;
     this.TopLine = firstLine;
     scrolledVertically = true;
    }
   bool scrolledHorizontally = true;
   // Column mode keeps its horizontal offset, so only the vertical part applies there.
   if (!this.columnMode)
    {
     int displ = this.document.GetColumnAt(position.Line, position.Column, this.TabSize);
     if (displ < idx)
      this.LeftColumn = displ;
     else if (displ >= idx2)
      this.LeftColumn = displ - this.visibleColumns + 2;
     else
      scrolledHorizontally = false;
    }
   return scrolledVertically || scrolledHorizontally;
  }
 /// <summary>
 /// Hook for triple clicks; returning true stops OnMouseDown from doing its own line selection for
 /// that click.
 /// </summary>
 protected virtual bool TryHandleDoubleClick(MouseEventArgs e)
  {
   return false;
  }
 /// <summary>
 /// When true, a column-mode double click selects a word even if its bounds span different lines.
 /// </summary>
 protected virtual bool SupportsWordSelection
  {
   get
    {
     return false;
    }
  }
 /// <summary>
 /// Left clicks are handled in order. A hovered hyperlink is tried first, then a triple click
 /// offered to TryHandleDoubleClick, then a double click (same pixel, within the system interval),
 /// then margin clicks, then plain text clicks. Other buttons move the cursor only when no
 /// selection is active, so an existing selection survives them.
 /// </summary>
 protected override void OnMouseDown(MouseEventArgs e)
  {
   bool bInBoundsOfPluggableFields = false;
   if (hoveredHyperlink != null && hoveredHyperlink.OnClick != null)
    if (e.Button == System.Windows.Forms.MouseButtons.Left)
     {
      hoveredHyperlink.OnClick();
      return;
     }
   if (e.Button == System.Windows.Forms.MouseButtons.Left)
    {
     // Measured from the last recognised double click, so this is true for the third click of a
     // triple click.
     bool bDoubleClick = (DateTime.Now - this.lastDoubleClickTime).TotalMilliseconds <= this.doubleClickTime;
     if (bDoubleClick && this.TryHandleDoubleClick(e))
      {
       this.suppressedDragButton = e.Button;
       return;
      }
     if (this.lastClickLocation == e.Location && (DateTime.Now - this.lastClickTime).TotalMilliseconds <= this.doubleClickTime)
      { // Double click event
       // In column mode a triple click selects the whole line under the mouse and a double click
       // selects the word around it, both found from the click point rather than the cursor.
       if (this.columnMode)
        {
         TextPosition pos = this.GetPositionAt(e.Location, false);
         if (pos.IsValid && pos.Line < this.Document.Index)
          if (bDoubleClick)
           {
            // Select the whole line
            SetSelection(true, new TextPosition(0, pos.Line));
            SetSecondaryCursor(new TextPosition(GetLineText(pos.Line).Length, pos.Line));
            InvalidateLine(pos.Line);
           }
          else
           {
            TextPosition startWord = MoveCursorBy(EditorKey.WordLeft, ModifierKeys, pos);
            TextPosition endWord = MoveCursorBy(EditorKey.WordRight, System.Windows.Forms.Control.ModifierKeys, pos);
            if (startWord.Line == endWord.Line || SupportsWordSelection)
             {
              SetSelection(true, startWord);
              SetSecondaryCursor(endWord);
              InvalidateLine(startWord.Line);
             }
           }
        }
       else
        {
         // Select the whole word
         TextPosition startWord = this.GetMovedPosition(EditorKey.WordLeft);
         // Outside column mode the first click has already moved the cursor, so the word is found
         // around the cursor. It is selected only when both word edges stay on the cursor's line.
         TextPosition endWord = this.GetMovedPosition(EditorKey.WordRight);
         if (startWord.Line == this.CursorPosition.Line && endWord.Line == this.CursorPosition.Line)
          {
           bool bWasAnchored = true;
           // If an earlier selection spanned other lines, the whole view is repainted rather than
           // one line.
           if (this.selectionActive && this.selectionAnchor.Line != this.CursorPosition.Line)
            bWasAnchored = false;
           this.selectionAnchor = startWord;
           this.selectionActive = true;
           this.OnSelectionChanged();
           if (!SelectionDisabled)
            this.MoveCursorTo(endWord);
           if (bWasAnchored)
            this.InvalidateLine(startWord.Line);
           else
            this.InvalidateView();
          }
        }

       // Recording this time lets a third quick click be recognised as a triple click, and
       // suppressedDragButton keeps the release drag from changing the new selection.
       this.lastDoubleClickTime = DateTime.Now;
       this.suppressedDragButton = e.Button;

       base.OnMouseDoubleClick(e);
      }
     else if (e.Location.X < this.textBounds.Left)
      {
       // We're in the margin area
       bool found = false;
       if (!this.layoutSuspended)
        {
         foreach (MarginItem l in this.marginItems)
          {
           if (e.X >= l.Top && e.X <= l.Bottom)
            {
             // Widgets get coordinates relative to their own left edge and the top of the text,
             // plus the row under the mouse.
             found = l.Widget.HitTest(new Point(e.X - l.Top, e.Y - this.textBounds.Top), this, this.VerticalOffset, this.visibleLines, this.charSize, this.GetRowAtY(e.Y));
             if (found)
              {
               bInBoundsOfPluggableFields = true;
               break;
              }
            }
          }
        }

       int lineIndex = this.GetLineAtY(e.Location.Y);
       // A margin click that no widget took selects the whole line: anchor at its start, cursor at
       // its end, with the cursor left alone in column mode.
       if (!found && lineIndex != -1)
        {
         // Select the whole line
         this.selectionActive = true;
         this.selectionAnchor = new TextPosition(0, lineIndex);
         this.OnSelectionChanged();
         if (!this.columnMode && !this.SelectionDisabled)
          this.MoveCursorTo(new TextPosition(this.document.GetLineText(lineIndex).Length, lineIndex));
        }
      }
     else
      {
       // Shift+click extends from the current active end and starts a selection there if none
       // exists; a plain click drops any selection before moving.
       if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
        {
         if (!this.selectionActive)
          {
           this.selectionActive = true;
           this.selectionAnchor = this.ActiveCursor;
           this.OnSelectionChanged();
          }
        }
       else
        {
         this.selectionActive = false;
         this.OnSelectionChanged();
        }
       this.HandleClickAt(e.Location);
      }
     // A click on a margin widget resets the click time, so a quick second click on it is not
     // taken as a double click.
     if (bInBoundsOfPluggableFields)
      this.lastClickTime = DateTime.MinValue;
     else
      this.lastClickTime = DateTime.Now;
     this.lastClickLocation = e.Location;
     this.InvalidateView();
    }
   else if (!this.selectionActive)
    this.HandleClickAt(e.Location);
   base.OnMouseDown(e);
  }
 /// <summary>
 /// In column mode a click moves the secondary cursor and ends the selection; otherwise the primary
 /// cursor moves unless selection is disabled.
 /// </summary>
 protected virtual void HandleClickAt(Point point)
  {
   if (this.columnMode)
    this.UpdateColumnSelection(false, point, false);
   else if (!selectionDisabled)
    this.MoveCursorToPoint(point);
  }
 /// <summary>
 /// Lets subclasses adjust the anchor that a column-mode drag is about to set.
 /// </summary>
 protected virtual void OnPositionResolving(ref TextPosition position)
  {
  }
 /// <summary>
 /// Shared by click (bSelection false, moves secondaryCursor) and drag (true, moves the anchor).
 /// cursorPosition itself never changes here, so the CursorMoved event it raises carries equal old
 /// and new positions and reports only the selection change.
 /// </summary>
 private void UpdateColumnSelection(bool bSelection, Point point, bool active)
  {
   TextPosition r = this.GetPositionAt(point, true);
   if (!r.IsValid)
    return;
   bool bChanged = false;
   TextPosition oldPosition = this.cursorPosition;
   if (this.selectionActive != active)
    {
     bChanged = true;
     this.selectionActive = active;
    }
   if (bSelection)
    {
     OnPositionResolving(ref r);
     if (this.selectionAnchor != r)
      {
       this.selectionAnchor = r;
       bChanged = true;
       this.OnSelectionChanged();
      }
    }
   else
    {
     if (this.secondaryCursor != r)
      {
       this.secondaryCursor = r;
       bChanged = true;
      }
    }
   if (bChanged)
    {
     this.InvalidateView();
     this.OnCursorMoved(oldPosition, this.cursorPosition, this.selectionActive, CursorChangeSource.User);
    }
  }
 protected virtual void OnSelectionChanged()
  {
  }
 /// <summary>
 /// While dragging with a hyperlink under the mouse and nothing selected, the move is ignored so
 /// the link stays armed for its click. Otherwise the hovered link is cleared and looked up again
 /// below.
 /// </summary>
 protected override void OnMouseMove(MouseEventArgs e)
  {
   if (e.Button == System.Windows.Forms.MouseButtons.Left && hoveredHyperlink != null && !selectionActive)
    return;

   hoveredHyperlink = null;
   // Drag selection starts at the current cursor the first time the mouse moves with the button
   // down. suppressedDragButton skips this after a double-click selection.
   if (e.Button == System.Windows.Forms.MouseButtons.Left && suppressedDragButton != System.Windows.Forms.MouseButtons.Left)
    {
     if (!this.selectionActive)
      {
       if (!this.columnMode || GetPositionAt(e.Location, true).IsValid)
        {
         this.selectionAnchor = this.CursorPosition;
         this.selectionActive = true;
         this.OnSelectionChanged();
        }
      }
     TextPosition temp = this.CursorPosition;
     if (this.columnMode)
      this.UpdateColumnSelection(true, e.Location, true);
     else if (!this.selectionDisabled)
      this.MoveCursorToPoint(e.Location);
     this.UpdateCaret();
     // A drag that ends where it began leaves no selection rather than an empty one.
     if (this.ActiveCursor == this.SelectionAnchor)
      {
       this.selectionActive = false;
       this.OnSelectionChanged();
      }
     // Repaints only the cursor line while the drag stays on one line, otherwise the whole view.
     if (this.ActiveCursor.Line == temp.Line)
      this.InvalidateLine(this.CursorPosition.Line);
     else
      this.InvalidateView();
    }
   // The mouse cursor becomes the link's own cursor over links, an I-beam over text rows, and an
   // arrow over margins, virtual rows and empty rows.
   bool overText = false;
   if (this.textBounds.Contains(e.Location))
    {
     int lineIndex = this.GetLineAtY(e.Y);
     if (lineIndex != -1)
      {
       hoveredHyperlink = GetHyperlinkAt(lineIndex, e.Location);
       this.Cursor = hoveredHyperlink?.HoverCursor ?? Cursors.IBeam;
       overText = true;
      }
    }
   if (!overText)
    Cursor = Cursors.Arrow;
   base.OnMouseMove(e);
  }
 protected virtual Hyperlink2 GetHyperlinkAt(int line, Point point)
  {
   return null;
  }
 /// <summary>
 /// Computes where a key would move the cursor using the modifier keys currently held, without
 /// moving it.
 /// </summary>
 protected TextPosition GetMovedPosition(EditorKey key, bool extend = false)
  {
   return this.MoveCursorBy(key, Control.ModifierKeys, this.CursorPosition, extend);
  }
 protected virtual bool IsWordChar(char ch)
  {
   return ReadonlyTextBrowser.WordCharacters.IndexOf(ch) != -1;
  }
 /// <summary>
 /// Called when a move would go past the first or last line, with -1 or +1 for single steps, the
 /// page size for paging, and int.MinValue or int.MaxValue for Ctrl+Home and Ctrl+End. Subclasses
 /// can change the position there.
 /// </summary>
 protected virtual void AdjustForVirtualLine(ref TextPosition position, int delta)
  {
  }
 /// <summary>
 /// Pure position arithmetic: it returns the new position and never moves the cursor. An invalid
 /// start gives a default TextPosition. Line steps go through GetPreviousLine and GetNextLine so
 /// folded and virtual rows are skipped.
 /// </summary>
 protected virtual TextPosition MoveCursorBy(EditorKey key, Keys modifiers, TextPosition c, bool extend = false)
  {
   if (c.Column < 0 || c.Line < 0)
    return new TextPosition();
   string t = this.document.GetLineText(c.Line);
   switch (key)
    {
     case EditorKey.CharLeft:
     case EditorKey.WordLeft:
      // Word moves step one character, then keep going while both neighbours are word characters.
      // In "foo_bar baz", WordLeft from column 10 stops at 8 (the start of "baz") and WordRight
      // from 0 stops at 7 (after "foo_bar").
      if (c.Column > 0)
       {
        c.Column--;
        if (key == EditorKey.WordLeft)
         while (c.Column > 0 && this.IsWordChar(t[c.Column - 1]) && this.IsWordChar(t[c.Column]))
          c.Column--;
       }
      else
       {
        if (c.Line == 0)
         AdjustForVirtualLine(ref c, -1);
        if (c.Line > 0)
         {
          c.Line = this.GetPreviousLine(c.Line);
          c.Column = this.document.GetLineText(c.Line).Length;
         }
       }
      return c;
     case EditorKey.CharRight:
     case EditorKey.WordRight:
      if (c.Column < t.Length)
       {
        c.Column++;
        if (key == EditorKey.WordRight)
         while (c.Column > 0 && c.Column < t.Length && this.IsWordChar(t[c.Column - 1]) && this.IsWordChar(t[c.Column]))
          c.Column++;
       }
      else
       {
        // At the end of a line the move wraps to the start of the next; on the last line the
        // subclass is asked first.
        if (c.Line == this.document.Index - 1)
         AdjustForVirtualLine(ref c, 1);
        if (c.Line < this.document.Index - 1)
         {
          c.Line = this.GetNextLine(c.Line);
          c.Column = 0;
         }
       }
      return c;
     case EditorKey.LineUp:
      if (c.Line == 0)
       this.AdjustForVirtualLine(ref c, -1);
      if (c.Line > 0)
       {
        c.Line = this.GetPreviousLine(c.Line);
        // The remembered display column is converted back to a character index and limited to the
        // target line's length.
        int n = this.document.GetIndexAt(c.Line, this.preferredColumn, this.TabSize);
        var limit = this.document.GetLineText(c.Line).Length;
        c.Column = Math.Min(n, limit);
       }
      return c;
     case EditorKey.LineDown:
      if (c.Line == this.document.Index - 1)
       this.AdjustForVirtualLine(ref c, 1);
      if (c.Line < this.document.Index - 1)
       {
        c.Line = this.GetNextLine(c.Line);
        int n = this.document.GetIndexAt(c.Line, this.preferredColumn, this.TabSize);
        int limit = this.document.GetLineText(c.Line).Length;
        c.Column = Math.Min(n, limit);
       }
      return c;
     case EditorKey.LineStart:
      // Ctrl+Home goes to the start of the document. Plain Home toggles between the first
      // non-blank character and column 0: in "    x", a cursor at 7 goes to 4, and a cursor at 4
      // goes to 0.
      if ((modifiers & Keys.Control) == Keys.Control)
       {
        AdjustForVirtualLine(ref c, int.MinValue);
        c.Column = 0;
        c.Line = 0;
       }
      else
       {
        string str2 = this.document.GetLineText(c.Line);
        int i;
        for (i = 0; i < str2.Length; i++)
         if (str2[i] != ' ' && str2[i] != '\t')
          break;
        if (c.Column == i)
         c.Column = 0;
        else
         c.Column = i;
       }
      return c;
     case EditorKey.LineEnd:
      // Ctrl+End goes to the end of the last line; plain End goes to the end of the current line.
      if ((modifiers & Keys.Control) == Keys.Control)
       {
        AdjustForVirtualLine(ref c, int.MaxValue);
        c.Line = document.Index - 1;
       }
      c.Column = document.GetLineText(c.Line).Length;
      return c;
     // Paging moves by visibleLines document lines, not screen rows, and is clamped to the first
     // or last line after the subclass has had a chance to adjust.
     case EditorKey.PageUp:
      {
       c.Line -= this.visibleLines;
       if (c.Line < 0)
        AdjustForVirtualLine(ref c, -visibleLines);
       if (c.Line < 0)
        c.Line = 0;
       int n = this.document.GetIndexAt(c.Line, this.preferredColumn, this.TabSize);
       int limit = this.document.GetLineText(c.Line).Length;
       c.Column = Math.Min(n, limit);
       return c;
      }
     case EditorKey.PageDown:
      {
       c.Line += visibleLines;
       if (c.Line >= document.Index)
        AdjustForVirtualLine(ref c, this.visibleLines);
       if (c.Line >= document.Index)
        c.Line = document.Index - 1;
       int n = this.document.GetIndexAt(c.Line, this.preferredColumn, this.TabSize);
       int limit = document.GetLineText(c.Line).Length;
       c.Column = Math.Min(n, limit);
       return c;
      }
     default:
      return c;
    }
  }

 /// <summary>
 /// Moves by a key and repaints the whole view if scrolling was needed.
 /// </summary>
 protected void ApplyMove(EditorKey key)
  {
   TextPosition r = this.GetMovedPosition(key);
   this.MoveCursorTo(r, CursorMoveHint.Unspecified);
   this.UpdateCaret();
   if (this.EnsureVisible(this.CursorPosition))
    this.InvalidateView();
  }

 /// <summary>
 /// Marks Tab and the navigation keys as input keys, so WinForms passes them to OnKeyDown instead
 /// of using them to move focus between controls.
 /// </summary>
 protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
  {
   base.OnPreviewKeyDown(e);
   switch (e.KeyCode)
    {
     case Keys.Tab:
     case Keys.PageUp:
     case Keys.PageDown:
     case Keys.End:
     case Keys.Home:
     case Keys.Left:
     case Keys.Up:
     case Keys.Right:
     case Keys.Down:
      e.IsInputKey = true;
      break;
    }
  }

 /// <summary>
 /// Every character goes to the control instead of being used as a dialog mnemonic.
 /// </summary>
 protected override bool IsInputChar(char charCode)
  {
   return true;
  }

 /// <summary>
 /// Up, Down, PageUp and PageDown record the display column on their first press and keep it for
 /// later presses. Any other key, including keys with no target, forgets it. Left and Right also
 /// report a direction hint; keys that are not navigation keys return false with the current
 /// position.
 /// </summary>
 private bool TryGetKeyTarget(KeyEventArgs e, bool extend, out TextPosition target, out CursorMoveHint hint)
  {
   hint = CursorMoveHint.Unspecified;
   if (e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
    {
     if (this.preferredColumn == -1)
      this.preferredColumn = this.document.GetColumnAt(this.CursorPosition.Line, this.CursorPosition.Column, this.TabSize);
    }
   else
    {
     preferredColumn = -1;
    }
   switch (e.KeyCode)
    {
     case Keys.Left:
      if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
       target = this.GetMovedPosition(EditorKey.WordLeft, extend);
      else
       target = this.GetMovedPosition(EditorKey.CharLeft, extend);
      hint = CursorMoveHint.Backward;
      return true;
     case Keys.Right:
      if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
       target = this.GetMovedPosition(EditorKey.WordRight, extend);
      else
       target = this.GetMovedPosition(EditorKey.CharRight, extend);
      hint = CursorMoveHint.Forward;
      return true;
     case Keys.Up:
      target = this.GetMovedPosition(EditorKey.LineUp, extend);
      return true;
     case Keys.Down:
      target = this.GetMovedPosition(EditorKey.LineDown, extend);
      return true;
     case Keys.Home:
      target = this.GetMovedPosition(EditorKey.LineStart, extend);
      return true;
     case Keys.End:
      target = this.GetMovedPosition(EditorKey.LineEnd, extend);
      return true;
     case Keys.PageUp:
      target = this.GetMovedPosition(EditorKey.PageUp, extend);
      return true;
     case Keys.PageDown:
      target = this.GetMovedPosition(EditorKey.PageDown, extend);
      return true;
     default:
      target = new TextPosition(this.CursorPosition);
      return false;
    }
  }

 protected override void OnKeyDown(KeyEventArgs e)
  {
   bool bShouldInvalidate = false;
   bool bShouldRedraw = false;

   // Control shortcuts come first. Ctrl+Up and Ctrl+Down scroll by one row without moving the
   // cursor, outside column mode. Ctrl+A selects all. Ctrl+Tab raises TabNavigated and suppresses
   // the key character.
   if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == Keys.Control)
    switch (e.KeyCode)
     {
      case Keys.Up:
       if (!this.ColumnMode)
        {
         if (this.VerticalOffset > 0)
          {
           this.VerticalOffset--;
           this.UpdateCaret();
           this.InvalidateView();
           e.Handled = true;
          }
         return;
        }
       break;
      case Keys.Down:
       if (!this.ColumnMode)
        {
         // Ctrl+Down stops once the top row reaches two rows past the last full page, the same
         // limit RecalculateLayout uses.
         if (this.VerticalOffset < this.document.Index - this.visibleLines + 2)
          {
           this.VerticalOffset++;
           this.UpdateCaret();
           this.InvalidateView();
           e.Handled = true;
          }
         return;
        }
       break;
      case Keys.A:
       SelectAll();
       e.Handled = true;
       break;
      case Keys.Tab:
       this.RaiseTabNavigated(e.Shift);
       e.SuppressKeyPress = true;
       break;
     }
   if (!e.Handled && !this.selectionDisabled)
    {
     TextPosition cursor;
     CursorMoveHint orientation;
     // Without Shift a navigation key drops any selection. A full repaint is requested when the
     // selection or the move crosses lines, and only the cursor line is repainted otherwise.
     if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != Keys.Shift)
      {
       if (this.TryGetKeyTarget(e, true, out cursor, out orientation))
        {
         bShouldInvalidate = true;
         if (this.selectionActive)
          {
           if (this.selectionAnchor.Line != cursor.Line)
            bShouldRedraw = true;
           this.selectionActive = false;
           this.OnSelectionChanged();
          }
         if (cursor.Line != this.CursorPosition.Line)
          bShouldRedraw = true;
         if (!SelectionDisabled)
          this.MoveCursorTo(cursor, orientation);
         e.Handled = true;
         if (this.EnsureVisible(this.CursorPosition))
          bShouldRedraw = true;
        }
      }
     else
      {
       // With Shift a selection is anchored at the cursor if none exists. If the key then turns
       // out not to be a navigation key, that new selection is dropped again, so pressing Shift
       // with another key leaves no empty selection.
       bool final_state_should_be_dropped = false;
       if (!this.selectionActive)
        {
         this.selectionActive = true;
         this.selectionAnchor = this.CursorPosition;
         final_state_should_be_dropped = true;
         this.OnSelectionChanged();
        }
       TextPosition target;
       if (this.TryGetKeyTarget(e, true, out target, out orientation))
        {
         bShouldInvalidate = true;
         if (target.Line != this.CursorPosition.Line)
          bShouldRedraw = true;
         if (!this.SelectionDisabled)
          this.MoveCursorTo(target, orientation);
         e.Handled = true;
         if (this.EnsureVisible(this.CursorPosition))
          bShouldRedraw = true;
        }
       else if (final_state_should_be_dropped)
        {
         this.selectionActive = false;
         this.OnSelectionChanged();
        }
      }
    }
   if (bShouldRedraw)
    this.InvalidateView();
   else if (bShouldInvalidate)
    this.InvalidateLine(this.CursorPosition.Line);
   base.OnKeyDown(e);
   // Insert without Shift or Control toggles overwrite mode; any Insert that nothing else handled
   // is marked handled.
   if (!e.Handled && e.KeyCode == Keys.Insert)
    {
     if (!e.Shift && !e.Control)
       this.OverwriteMode = !this.OverwriteMode;
     e.Handled = true;
    }
  }
 /// <summary>
 /// Does nothing in column mode. The anchor is set before the cursor moves to the end of the last
 /// line, and the selection flag only afterwards, so the CursorMoved event raised by that move
 /// reports the flag's earlier value.
 /// </summary>
 protected virtual void SelectAll()
  {
   if (!this.ColumnMode)
    {
     this.selectionAnchor = new TextPosition(0, 0);
     this.OnSelectionChanged();
     this.MoveCursorTo(new TextPosition(this.document.GetLineText(this.document.Index - 1).Length, this.document.Index - 1));
     this.selectionActive = true;
     this.EnsureVisible(this.CursorPosition);
     this.InvalidateView();
     return;
    }
  }
 /// <summary>
 /// Draws one selection or highlight range over the visible rows and records its foreground brush,
 /// per cell, in the markup grid that PaintLine uses. The ends are ordered first, so callers may
 /// pass them either way round.
 /// </summary>
 private void DrawHighlight(Graphics g, TextPosition from, TextPosition to, TerminalStyle highlightStyle, Brush[,] markup)
  {
   if (from == to)
    return;
   TextPosition fu;
   TextPosition sc;
   if (from < to)
    {
     fu = from;
     sc = to;
    }
   else
    {
     fu = to;
     sc = from;
    }
   // Columns gl..gz are the visible window; markup is indexed by row and by column relative to gl.
   int gl = this.LeftColumn;
   int gz = gl + this.visibleColumns - 1;
   int hu = -1;
   int hv = -1;
   for (int i = 0; i < this.visibleLines; i++)
    {
     int gn = this.lineSlots[i].LineIndex;
     if (gn >= fu.Line)
      {
       if (gn > sc.Line)
        break;
       string ha = this.document.GetLineText(gn);
       int hk = this.document.GetColumnAt(gn, ha.Length, this.TabSize);
       int hs = 0;
       int ib = hk;
       if (gn == fu.Line)
        {
         hs = this.document.GetColumnAt(gn, fu.Column, this.TabSize);
         if (hs > hk)
          hs = hk;
        }
       if (gn == sc.Line)
        {
         ib = this.document.GetColumnAt(gn, sc.Column, this.TabSize);
         if (ib > hk)
          ib = hk;
        }
       if (fu.Line == sc.Line && this.lineSlots[i].LineIndex == fu.Line && this.lineSlots[i].VirtualLine != null)
        break;
       if (highlightStyle.Foreground != null)
        for (int j = Math.Max(hs, gl); j < Math.Min(ib, gz + 1); j++)
         markup[i, j - gl] = highlightStyle.Foreground;
       int hg = this.RoundToInt(this.GetColumnX(hs));
       int hr = this.RoundToInt(this.GetColumnX(ib));
       // On multi-line ranges an empty span, such as an empty line, still gets a quarter-cell-wide
       // band so the range looks continuous.
       if (gn != fu.Line || gn != sc.Line)
        {
         if (hs == ib)
         hr = hg + this.RoundToInt(this.charSize.Width / 4);
        }
       // A virtual row inside the range reuses the pixel extent of the row above it.
       if (this.lineSlots[i].VirtualLine != null)
        {
         hg = hu;
         hr = hv;
        }
       int hf = this.RoundToInt(this.GetRowY(i));
       if (highlightStyle.Background != null)
        g.FillRectangle(highlightStyle.Background, hg, hf, hr - hg, this.charSize.Height);
       if (highlightStyle.Border != null)
        {
         // Borders trace the outline of the whole range. The top edge is drawn on the first line;
         // on later lines only the parts of the top edge that stick out past the row above are
         // drawn. The bottom edge is drawn on the last line, and both sides on every row.
         if (gn == fu.Line)
          g.DrawLine(highlightStyle.Border, hg, hf, hr, hf);
         else
          {
           if (hu != hg)
            g.DrawLine(highlightStyle.Border, hg, hf, hu, hf);
           if (hv != hr)
            g.DrawLine(highlightStyle.Border, hr, hf, hv, hf);
          }
         if (gn == sc.Line)
          g.DrawLine(highlightStyle.Border, hg, hf + this.charSize.Height, hr, hf + this.charSize.Height);
         g.DrawLine(highlightStyle.Border, hg, hf, hg, hf + this.charSize.Height);
         g.DrawLine(highlightStyle.Border, hr, hf, hr, hf + this.charSize.Height);
        }
       hu = hg;
       hv = hr;
      }
    }
  }
 /// <summary>
 /// Repaints one row across the full control width, margins included; lines that are off screen or
 /// have no real row are ignored.
 /// </summary>
 protected void InvalidateLine(int line)
  {
   if (line < this.firstVisibleLine || line > this.lastVisibleLine)
    return;
   int row = this.GetRowOfLine(line);
   if (row == -1)
    return;
   this.Invalidate(new Rectangle(0, this.RoundToInt(this.textBounds.Top + row * this.charSize.Height), this.Width, (int)Math.Ceiling(this.charSize.Height)));
  }
 /// <summary>
 /// Accepts the bounds in either order, clamps them to the visible lines and repaints their rows
 /// with one extra pixel below.
 /// </summary>
 protected void InvalidateLines(int first, int last)
  {
   if (first > last)
    {
     int x = first;
     first = last;
     last = x;
    }
   if (first < this.firstVisibleLine)
    first = this.firstVisibleLine;
   if (last > this.lastVisibleLine)
    last = this.lastVisibleLine;
   int ln1 = this.GetRowOfLine(first);
   int ln2 = this.GetRowOfLine(last);
   if (ln1 == -1 || ln2 == -1)
    return;
   if (ln2 < ln1)
    return;
   this.Invalidate(new Rectangle(0, this.RoundToInt(this.textBounds.Top + ln1 * this.charSize.Height), this.Width, (int)Math.Ceiling((ln2 - ln1 + 1) * this.charSize.Height + 1)));
  }

 /// <summary>
 /// Hook returning a line's coloring spans in ascending order of character index; PaintLine walks
 /// them forwards only. Null or empty uses the default foreground.
 /// </summary>
 protected virtual ColorSpan[] GetLineColoringInfo(int line)
  {
   return null;
  }
 /// <summary>
 /// Replaces the brush in the shared default span, so lines without coloring follow the new colour.
 /// </summary>
 protected override void OnForeColorChanged(EventArgs e)
  {
   base.OnForeColorChanged(e);
   this.defaultColoring[0].Foreground = new SolidBrush(this.ForeColor);
  }
 public bool NoGutter
  {
   get
    {
     return this.noGutter;
    }
   set
    {
     this.noGutter = value;
    }
  }
 private bool IsBinaryDigit(char ch)
  {
   return ch == '0' || ch == '1';
  }

 protected bool FillRowRemainder
  {
   get
    {
     return this.fillRowRemainder;
    }
   set
    {
     this.fillRowRemainder = value;
    }
  }
 /// <summary>
 /// Draws one row of text. It applies an optional decorator, cuts off the part scrolled off to the
 /// left, picks each character's brush from the coloring spans overridden by the highlight markup,
 /// expands tabs, and batches glyphs through runBuffer. Underlines are drawn last.
 /// </summary>
 private void PaintLine(Graphics g, int lineIndex, int row, int horizOffset, Brush[,] markup)
  {
   int index = 0;
   int charsToTrim = 0;
   CharacterRange r = new CharacterRange(0, 0);
   Brush ta = null;
   string str = this.document.GetLineText(lineIndex);
   if (this.lineSlots[row].Decorator != null)
    str = this.lineSlots[row].Decorator.DecorateText(str, out r, out ta);
   // After slicing, index is the screen column where the visible text starts and charsToTrim the
   // number of characters dropped on the left.
   str = TextDocument.SliceAtColumn(str, horizOffset, this.TabSize, out index, out charsToTrim);
   if (string.IsNullOrEmpty(str))
    return;
   int zeroBits = 0;
   // Counts the binary digits hidden to the left, modulo 4, so underline grouping stays the same
   // however far the line is scrolled.
   if (this.highlightBinary && this.IsBinaryDigit(str[0]))
    {
     string entire = this.document.GetLineText(lineIndex);
     for (int j = charsToTrim; j > 0 ; j--)
      {
       if (!IsBinaryDigit(entire[j - 1]))
        break;
       zeroBits++;
      }
    }
   zeroBits %= 4;
   // Shrinks the decorator's range to the part of the line that is visible.
   if (charsToTrim > r.First)
    r.First = charsToTrim;
   int leftHiddenChars = r.First - charsToTrim;
   if (r.Length > str.Length - leftHiddenChars)
    r.Length = str.Length - leftHiddenChars;
   int x = this.textBounds.Left;
   int y = this.RoundToInt(this.textBounds.Top + row * this.charSize.Height);
   int virtualBehaviour = -1;
   ColorSpan[] coloringInfo = null;
   // A decorator's brush colours the whole row and replaces the subclass coloring.
   if (ta != null)
    coloringInfo = new ColorSpan[] { new ColorSpan(0, int.MaxValue, ta) };
   else
    coloringInfo = this.GetLineColoringInfo(lineIndex);
   if (coloringInfo == null || coloringInfo.Length == 0)
    coloringInfo = this.defaultColoring;
   int coloringIndex = 0;
   List<KeyValuePair<int, int>> underlines = null;
   Pen underlinePen = null;
   Brush tb = null;
   int maxPixel = 0;
   for (int i = 0, k = index; i < str.Length && k < this.visibleColumns ; i++, k++)
    {
     int movement1 = k + horizOffset;
     int movement2 = i + charsToTrim;

     maxPixel = k;

     Brush brush = this.defaultColoring[0].Foreground;
     
     // Moves to the first span that ends after this character. When the spans run out, the default
     // span is used for the rest of the line.
     while (coloringInfo[coloringIndex].End <= movement2)
      {
       if ((++coloringIndex) >= coloringInfo.Length)
        {
         coloringInfo = this.defaultColoring;
         coloringIndex = 0;
         break;
        }
      }
     bool hasUnderline = false;
     // Characters before the current span's Start use the default foreground with no background.
     if (coloringInfo[coloringIndex].Start <= movement2)
      {
       brush = coloringInfo[coloringIndex].Foreground;
       if (brush == null)
        brush = this.defaultColoring[0].Foreground;
       tb = coloringInfo[coloringIndex].Background;
       hasUnderline = coloringInfo[coloringIndex].BreakAfter;
      }
     else
      {
       tb = null;
      }
     // Highlight and selection foregrounds win over syntax colours and remove the span background.
     if (markup != null && markup[row, k] != null)
      {
       brush = markup[row, k];
       tb = null;
      }
     
     if (this.showTabMarkers)
      {
       if (str[i] == '\t')
        {
         if (virtualBehaviour == -1)
          virtualBehaviour = i;
        }
       else if (virtualBehaviour != -1)
        {
         float y0 = y + this.charSize.Height / 2;
         g.DrawLine(Pens.DarkGray, x + virtualBehaviour * this.charSize.Width, y0, x + k * this.charSize.Width, y0);
         virtualBehaviour = -1;
        }
      }

     // A tab moves k to the next tab stop. With TabSize 4 at display column 5, k gains 2 here and
     // 1 from the loop, landing at column 8. Tabs draw nothing, and their index gap ends the
     // current run in runBuffer.
     if (str[i] == '\t')
      k += this.TabSize - movement1 % this.TabSize - 1;
     else
      this.runBuffer.Append(g, this.Font, str.Substring(i, 1), x + k * this.charSize.Width, y, i, brush, tb, this.textFormat, this.charSize);

     if (i == r.First && this.lineSlots[row].Decorator != null)
      this.lineSlots[row].Decorator.DrawDecoration(g, this.charSize, new Rectangle(x + (int)(k * this.charSize.Width), y, (int)(this.charSize.Width * r.Length), (int)this.charSize.Height), r);

     bool bForceUnderline = false;
     // Every fourth consecutive binary digit is underlined and the count restarts, so "10110010"
     // underlines its 4th and 8th digits.
     if (this.highlightBinary)
      {
        if (this.IsBinaryDigit(str[i]))
          zeroBits++;
        else
         zeroBits = 0;
        if (zeroBits >= 4)
         bForceUnderline = true;
      }

     if (hasUnderline)
      bForceUnderline = true;

     if (bForceUnderline)
      {
       if (underlines == null)
        {
         underlines = new List<KeyValuePair<int, int>>();
         underlinePen = new Pen(((brush as SolidBrush)?.Color) ?? Color.Black);
        }
       int ulStart = (int)(x + k * this.charSize.Width);
       int ulEnd = (int)(x + (k + 1) * this.charSize.Width);
       // Touching underline segments are merged into one, so a span of underlined cells becomes a
       // single line.
       if (underlines.Count > 0)
        {
         if (ulStart == underlines[underlines.Count - 1].Value)
          {
           ulStart = underlines[underlines.Count - 1].Key;
           underlines.RemoveAt(underlines.Count - 1);
          }
        }
       underlines.Add(new KeyValuePair<int, int>(ulStart, ulEnd));
       zeroBits = 0;
      }
    }
   this.runBuffer.Flush(g);
   // With FillRowRemainder on and a background still active after the last character, the
   // background is carried to the right edge of the text area.
   if (tb != null)
    if (this.FillRowRemainder)
     if (maxPixel != this.visibleColumns)
      // Fill the rest of the row
      g.FillRectangle(tb, this.GetColumnX(maxPixel + 1 + this.LeftColumn), this.GetLineY(lineIndex), this.charSize.Width * (this.visibleColumns - maxPixel), this.charSize.Height);

   if (this.showTabMarkers && virtualBehaviour != -1)
    {
     float y0 = y + this.charSize.Height / 2;
     g.DrawLine(Pens.DarkGray, x + virtualBehaviour * this.charSize.Width, y0, x + str.Length * this.charSize.Width, y0);
     virtualBehaviour = -1;
    }

   // Hook called after the text, before the underlines, with the row's pixel origin and height.
   OnLinePainted(g, lineIndex, horizOffset, x, y, (int)Math.Ceiling(this.charSize.Height));

   if (underlines != null && underlinePen != null)
    {
     int underlineY = y + (int)this.charSize.Height;
     foreach (KeyValuePair<int, int> ul in underlines)
      g.DrawLine(underlinePen, ul.Key, underlineY - 1, ul.Value, underlineY - 1);
    }
   underlinePen?.Dispose();
  }

 protected virtual void OnLinePainted(Graphics g, int line, int horizOffset, int x, int y, int height)
  {
  }
 /// <summary>
 /// Creates a highlight and returns its new id, which RemoveHighlight and SetHighlight accept.
 /// </summary>
 public int AddHighlight(TextPosition start, TextPosition end, TerminalStyle highlightStyle)
  {
   return this.SetHighlight(-1, start, end, highlightStyle);
  }
 /// <summary>
 /// -1 is ignored. An id that is not in the dictionary makes the indexer throw
 /// KeyNotFoundException. The old lines are repainted before the entry is removed.
 /// </summary>
 public void RemoveHighlight(int id)
  {
   if (id == -1)
    return;
   Highlight2 d = this.highlights[id];
   this.InvalidateLines(d.Start.Line, d.End.Line);
   this.highlights.Remove(id);
  }
 /// <summary>
 /// -1 creates a new id. An existing id repaints its old lines before being replaced, then the new
 /// lines are repainted, so moving a highlight clears its old place.
 /// </summary>
 public int SetHighlight(int id, TextPosition start, TextPosition end, TerminalStyle highlightStyle)
  {
   if (id == -1)
    id = ++this.lastHighlightId;
   else
    {
     Highlight2 old = this.highlights[id];
     this.InvalidateLines(old.Start.Line, old.End.Line);
    }
   Highlight2 r = new Highlight2(start, end, highlightStyle);
   this.highlights[id] = r;
   this.InvalidateLines(r.Start.Line, r.End.Line);
   return id;
  }
 public void InvalidateView()
  {
   this.Invalidate();
  }
 /// <summary>
 /// While a flash runs, only the snapshot and rings are drawn. Otherwise margins come first, then
 /// highlights and then the selection, filling one markup grid before any text is drawn. Only the
 /// rows touched by the clip rectangle are painted.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e)
  {
   if (this.flashSnapshot != null)
    {
     e.Graphics.DrawImage(this.flashSnapshot, 0, 0);
     this.DrawFlash(e.Graphics);
     return;
    }
   if (!this.layoutSuspended)
    foreach (MarginItem r in this.marginItems)
     {
      r.Widget.DrawLabel(e.Graphics, new Rectangle(r.Top, 0, r.Bottom - r.Top, this.Height), this.charSize, this.document.Index, this.VerticalOffset, this.visibleLines, this);
     }
   Brush[,] markup = new Brush[this.visibleLines, this.visibleColumns];
   foreach (Highlight2 q in this.highlights.Values)
    this.DrawHighlight(e.Graphics, q.Start, q.End, q.Style, markup);
   if (this.selectionActive)
    this.DrawHighlight(e.Graphics, this.selectionAnchor, this.ActiveCursor, this.style, markup);
   int horizOffset = this.LeftColumn;
   // With text at the top edge and 18-pixel cells, a clip from y 100 to 150 paints rows 5 to
   // ceil((150 − 18) / 18) = 8.
   int firstScreenLine = e.ClipRectangle.Top < this.textBounds.Top ? 0 : (int)Math.Floor((e.ClipRectangle.Top - this.textBounds.Top) / this.charSize.Height);
   int lastScreenLine = (int)Math.Ceiling((e.ClipRectangle.Bottom - this.textBounds.Top - this.charSize.Height) / this.charSize.Height);
   for (int i = firstScreenLine; i <= Math.Min(this.visibleLines - 1, lastScreenLine); i++)
    {
     if (this.lineSlots[i].VirtualLine == null)
      {
       int lineNum = this.lineSlots[i].LineIndex;
       // Painting stops at the first slot past the document, and -1 slots are skipped.
       if (lineNum >= this.document.Index)
        break;
       if (lineNum != -1)
        this.PaintLine(e.Graphics, lineNum, i, horizOffset, markup);
      }
     else
      {
       Rectangle itemBoundingBox = new Rectangle(this.textBounds.Left, (int)(this.GetRowY(i)), this.textBounds.Width, (int)charSize.Height);
       this.lineSlots[i].VirtualLine.Draw(e.Graphics, this, i, this.LeftColumn, this.lineSlots[i].LineIndex, itemBoundingBox, this.charSize);
      }
    }
   base.OnPaint(e);
  }
 /// <summary>
 /// Reading joins the document; setting loads new text and resets layout, so the widest line is
 /// measured again.
 /// </summary>
 public override string Text
  {
   get
    {
     return this.document.ToString();
    }
   set
    {
     this.document.LoadText(value);
     ResetLayout();
    }
  }
 /// <summary>
 /// Despite its name, this loads the file at fileName into the document and resets the layout.
 /// </summary>
 public void LoadText(string fileName)
  {
   this.document.LoadFile(fileName);
   this.ResetLayout();
  }
 /// <summary>
 /// Writes line breaks between lines but not after the last one, so a file without a trailing
 /// newline keeps that form. StreamWriter's default encoding is used, and an existing file is
 /// overwritten.
 /// </summary>
 public void SaveToFile(string fileName)
  {
   StreamWriter s = new StreamWriter(fileName, false);
   try
    {
   for (int i = 0; i < this.Document.Index; i++)
    {
     if (i < this.Document.Index - 1)
      s.WriteLine(this.document.GetLineText(i));
     else
      s.Write(this.document.GetLineText(i));

    }
    }
   finally
    {
   s.Dispose();
    }
  }
 /// <summary>
 /// Any scroll bar change repaints, rebuilds the row mapping and moves the caret, then reports a
 /// ThumbTrack scroll event in the bar's direction whatever caused the change.
 /// </summary>
 private void OnScrollBarValueChanged(object sender, EventArgs e)
  {
   this.InvalidateView();
   this.RebuildLineSlots();
   this.UpdateCaret();
   var bl = (sender as IDockableSlider);
   OnScroll(new ScrollEventArgs(ScrollEventType.ThumbTrack, bl.Value, (bl == horizontalScrollBar) ? ScrollOrientation.HorizontalScroll : ScrollOrientation.VerticalScroll));
  }
 public override System.Drawing.Font Font
  {
   get
    {
     return base.Font;
    }
   set
    {
     base.Font = value;
    }
  }
 /// <summary>
 /// While true, resizes are only recorded; setting it back to false replays a single resize if one
 /// was missed.
 /// </summary>
 public bool ResizeDeferred
  {
   get
    {
     return this.resizeDeferred;
    }
   set
    {
     this.resizeDeferred = value;
     if (!this.resizeDeferred && this.resizePending)
      {
       this.resizePending = false;
       this.OnResize(null);
      }
    }
  }
 /// <summary>
 /// Layout is recalculated immediately unless resizes are deferred; the view is repainted in both
 /// cases.
 /// </summary>
 protected override void OnResize(EventArgs e)
  {
   base.OnResize(e);
   if (!this.resizeDeferred)
    this.RecalculateLayout();
   else
    this.resizePending = true;
   this.InvalidateView();
  }
 /// <summary>
 /// Limits are copied before the value, so the value falls inside the new bar's range.
 /// </summary>
 private void CopyScrollBarState(IDockableSlider source, IDockableSlider target)
  {
   target.Limits = source.Limits;
   target.Value = source.Value;
   target.Visible = source.Visible;
  }
 /// <summary>
 /// State is copied from the old bars before they are disposed, then the new bars are docked and
 /// take over the ValueChanged handler.
 /// </summary>
 public void ReplaceScrollBars(IDockableSlider vertical, IDockableSlider horizontal)
  {
   CopyScrollBarState(verticalScrollBar, vertical);
   CopyScrollBarState(horizontalScrollBar, horizontal);
   if (verticalScrollBar != null)
    verticalScrollBar.Dispose();
   if (horizontalScrollBar != null)
    horizontalScrollBar.Dispose();
   verticalScrollBar.ValueChanged -= OnScrollBarValueChanged;
   horizontalScrollBar.ValueChanged -= OnScrollBarValueChanged;
   verticalScrollBar = vertical;
   horizontalScrollBar = horizontal;
   vertical.Register(this, DockStyle.Right);
   horizontal.Register(this, DockStyle.Bottom);
   verticalScrollBar.ValueChanged += OnScrollBarValueChanged;
   horizontalScrollBar.ValueChanged += OnScrollBarValueChanged;
  }
 /// <summary>
 /// Positive delta, the wheel rolled away, scrolls up or left. Shift picks the horizontal bar, and
 /// Control multiplies the step. The result is clamped to the last full page: with Maximum 100 and
 /// LargeChange 30 under ScrollFromTop the highest value is 71.
 /// </summary>
 protected override void OnMouseWheel(MouseEventArgs e)
  {
   IDockableSlider h;
   int s;
   if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
    {
     h = horizontalScrollBar;
     s = horizontalWheelStep;
    }
   else
    {
     h = verticalScrollBar;
     s = verticalWheelStep;
    }
   if (e.Delta > 0)
    s = -s;
   if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
    s *= wheelAcceleration;
   ScrollLimits d = h.Limits;
   int max;
   if (!ScrollFromTop)
    {
     max = Math.Max(h.Maximum, 0);
    }
   else
    {
     max = Math.Max(h.Maximum - d.LargeChange + 1, 0);
    }
   int value = h.Value + s;
   if (value > max)
    value = max;
   if (value < d.Minimum)
    value = d.Minimum;
   h.Value = value;
   InvalidateView();
   base.OnMouseWheel(e);
  }
 /// <summary>
 /// Marks the widest line unknown so the next layout measures the whole document again, then
 /// relayouts and repaints.
 /// </summary>
 protected virtual void ResetLayout()
  {
   this.maxLineWidth = -1;
   this.RecalculateLayout();
   this.InvalidateView();
  }
 /// <summary>
 /// Row mapping from the last RebuildLineSlots; it is replaced whenever the number of visible rows
 /// changes.
 /// </summary>
 internal LineSlot[] LineSlots
  {
   get
    {
     return this.lineSlots;
    }
  }
 /// <summary>
 /// Key and result of the last cell measurement, compared in RecalculateLayout.
 /// </summary>
 private struct MeasureCache
  {
   public SizeF MeasuredSize;
   public Font MeasuredFont;
   public int ControlWidth;
   public StringFormat MeasuredFormat;
  }
 /// <summary>
 /// Builds a run from characters with consecutive indices on the same row and with the same brushes
 /// and format, then draws it with one DrawString at the x of its first character. That relies on
 /// the font's glyphs matching the measured cell width. Flush has to be called after the last
 /// Append.
 /// </summary>
 private class RunBuffer
  {
   private float x;
   private float y;
   private int nextIndex;
   private string text;
   private Font font;
   private Brush brush;
   private Brush background;
   private StringFormat format;
   private SizeF cellSize;
   private void DrawPending(Graphics g)
    {
     // The background is a cell-sized rectangle per character, filled before the glyphs so it does
     // not cover them.
     if (this.text != null)
      {
       if (this.background != null)
        g.FillRectangle(this.background, this.x, this.y, this.text.Length * this.cellSize.Width, this.cellSize.Height);
       g.DrawString(this.text, this.font, this.brush, this.x, this.y, this.format);
      }
     this.text = null;
    }
   public void Append(Graphics g, Font font, string text, float x, float y, int index, Brush foreground, Brush background, StringFormat format, SizeF cellSize)
    {
     // A gap in index (for example after a tab), a new row or a style change first draws what is
     // pending.
     if (this.nextIndex != index || this.y != y || this.brush != foreground || this.format != format || this.background != background)
      this.DrawPending(g);
     if (this.text == null)
      {
       this.text = text;
       this.x = x;
      }
     else
      this.text += text;
     this.cellSize = cellSize;
     this.nextIndex = index + 1;
     this.y = y;
     this.brush = foreground;
     this.font = font;
     this.format = format;
     this.background = background;
    }
   public void Flush(Graphics g)
    {
     this.DrawPending(g);
    }
  }

 /// <summary>
 /// One visible row: a real line when VirtualLine is null, a virtual line attached after LineIndex
 /// otherwise, and a LineIndex of -1 past the document end. Decorator is set only on real rows.
 /// </summary>
 internal struct LineSlot
  {
   public int LineIndex;
   public IVirtualLine VirtualLine;
   public ITextDecorator Decorator;
   public override string ToString()
    {
     if (this.VirtualLine == null)
      return string.Format("Line {0}", this.LineIndex);
     else
      return string.Format("Virtual line {0} after line {1}", this.VirtualLine, this.LineIndex);
    }
  }
 /// <summary>
 /// Rewrites a line's text for display and marks a range to decorate. AdjustPosition lets
 /// NormalizePosition move the cursor out of positions the decoration does not allow.
 /// </summary>
 public interface ITextDecorator
  {
   string DecorateText(string text, out CharacterRange range, out Brush brush);
   void DrawDecoration(Graphics g, SizeF cellSize, Rectangle bounds, CharacterRange range);
   TextPosition AdjustPosition(string text, TextPosition position);
  }
 /// <summary>
 /// Supplies virtual rows and folded lines. As used here, CountRowsAt gives the virtual rows drawn
 /// after a line, GetExtraRows the document lines skipped after it, and CollectLines the virtual
 /// line objects. FindNextLine gives the next line with such content, with -1 read as none.
 /// ApplyEditAt reports whether a cursor position changed the layout.
 /// </summary>
 public interface ILayoutProvider
  {
   int CountInsertedLines();
   int CountHiddenLines();
   int FindNextLine(int line);
   int GetExtraRows(int line);
   int CountRowsAt(int line);
   void CollectLines(int line, List<IVirtualLine> lines);
   ITextDecorator GetDecorator(int line);
   bool ApplyEditAt(int line, int column);
  }
 /// <summary>
 /// Find handles None, which changes nothing on failure, and AppendAtEnd, which moves the cursor
 /// past the last line.
 /// </summary>
 public enum FindFailureAction
  {
   None,
   AppendAtEnd,
   Wrap
  }
 protected enum EditorKey
  {
   CharLeft,
   CharRight,
   LineUp,
   LineDown,
   WordLeft,
   WordRight,
   LineStart,
   LineEnd,
   PageUp,
   PageDown
  }
 public enum SelectionLayer
  {
   None,
   First,
   Second
  }
 /// <summary>
 /// Direction reported with keyboard moves: Forward for Right, Backward for Left.
 /// </summary>
 public enum CursorMoveHint
  {
   Forward,
   Backward,
   Unspecified
  }
 /// <summary>
 /// Search marks cursor and selection changes made by Find; other changes are User.
 /// </summary>
 public enum CursorChangeSource
  {
   Search,
   User
  }
 public delegate void CursorMovedHandler(ReadonlyTextBrowser sender, TextPosition oldPosition, TextPosition newPosition, bool hasSelection);
 public delegate void TabNavigatedHandler(ReadonlyTextBrowser sender, bool backward);
 /// <summary>
 /// Link under the mouse, from GetHyperlinkAt: the mouse cursor to show over it and the action a
 /// left click runs.
 /// </summary>
 protected class Hyperlink2
  {
   public Cursor HoverCursor;
   public Action OnClick;
  }
 /// <summary>
 /// A coloured range of character indices in a line, Start inclusive and End exclusive, as
 /// PaintLine tests them. A null Foreground uses the default, and BreakAfter underlines the span's
 /// characters.
 /// </summary>
 public struct ColorSpan
  {
   public int Start;
   public int End;
   public Brush Foreground;
   public Brush Background;
   public bool BreakAfter;
   public ColorSpan(int start, int end, Brush foreground)
    {
     this.Start = start;
       this.End = end;
       this.Foreground = foreground;
       this.BreakAfter = false;
       this.Background = null;
    }
  }
 /// <summary>
 /// Inclusive range of lines; a Last smaller than First means empty, with Count 0.
 /// </summary>
 public class LineRange
  {
   public readonly int First;
   public readonly int Last;
   public LineRange(int first, int last)
    {
     this.First = first;
     this.Last = last;
    }
   public int Count
    {
     get
      {
       if (this.Last < this.First)
        return 0;
       return this.Last - this.First + 1;
      }
    }
  }
 public class Highlight2
  {
   public TextPosition Start;
   public TextPosition End;
   public TerminalStyle Style;
   public Highlight2(TextPosition start, TextPosition end, TerminalStyle style)
    {
     this.Start = start;
     this.End = end;
     this.Style = style;
    }
  }
 /// <summary>
 /// Top and Bottom are the item's left and right pixel edges, set by RecalculateLayout.
 /// </summary>
 private class MarginItem
  {
   public int Top;
   public int Bottom;
   public ILabelLayout Widget;
   public MarginItem(ILabelLayout widget)
    {
     this.Widget = widget;
    }
  }
 /// <summary>
 /// Draws an inserted row into the cell-aligned bounds given by OnPaint.
 /// </summary>
 public interface IVirtualLine
  {
   void Draw(Graphics g, ReadonlyTextBrowser browser, int row, int leftColumn, int line, Rectangle bounds, SizeF cellSize);
  }
 /// <summary>
 /// Wraps a WinForms scroll bar as an IDockableSlider. It re-raises ValueChanged with itself as
 /// sender, so OnScrollBarValueChanged can tell the horizontal bar from the vertical one.
 /// </summary>
 private class ScrollBarAdapter: IDockableSlider, IDisposable
  {
   private readonly ScrollBar scrollBar;
   public ScrollBarAdapter(ScrollBar scrollBar)
    {
     this.scrollBar = scrollBar;
     scrollBar.Cursor = Cursors.Arrow;
     scrollBar.ValueChanged += new EventHandler(this.OnScrollBarValueChanged);
    }
   public int Maximum
    {
     get
      {
       return this.scrollBar.Maximum;
      }
    }
   public int Value
    {
     get
      {
       return this.scrollBar.Value;
      }
     set
      {
       this.scrollBar.Value = value;
      }
    }
   public bool Visible
    {
     get
      {
       return this.scrollBar.Visible;
      }
     set
      {
       this.scrollBar.Visible = value;
      }
    }
   public ScrollLimits Limits
    {
     get
      {
       return new ScrollLimits() { Minimum = this.scrollBar.Minimum, Maximum = this.scrollBar.Maximum, LargeChange = this.scrollBar.LargeChange };
      }
     set
      {
       this.scrollBar.Minimum = value.Minimum;
       this.scrollBar.Maximum = value.Maximum;
       this.scrollBar.LargeChange = value.LargeChange;
      }
    }
   public int Width
    {
     get
      {
       return this.scrollBar.Width;
      }
    }
   public int Height
    {
     get
      {
       return this.scrollBar.Height;
      }
    }
   public event EventHandler ValueChanged;
   public void Dispose()
    {
     this.scrollBar.Dispose();
    }
   /// <summary>
   /// Docks the bar inside the browser, which shrinks the client area left for text on the next
   /// layout.
   /// </summary>
   public void Register(ReadonlyTextBrowser browser, DockStyle dock)
    {
     this.scrollBar.Dock = dock;
     browser.Controls.Add(this.scrollBar);
    }
   private void OnScrollBarValueChanged(object sender, EventArgs e)
    {
     if (this.ValueChanged != null)
      this.ValueChanged(this, e);
    }
  }
 /// <summary>
 /// Combines all providers: counts are summed, FindNextLine takes the smallest answer, GetDecorator
 /// takes the first non-null, and virtual lines are gathered in provider order. With no providers,
 /// FindNextLine returns int.MaxValue.
 /// </summary>
 private class LayoutComposite: ILayoutProvider
  {
   private List<ILayoutProvider> providers;
   public LayoutComposite(List<ILayoutProvider> providers)
    {
     this.providers = providers;
    }
   public int CountInsertedLines()
    {
     int ret = 0;
     for (int i = 0; i < this.providers.Count; i++)
      ret += this.providers[i].CountInsertedLines();
     return ret;
    }
   public int CountHiddenLines()
    {
     int ret = 0;
     for (int i = 0; i < this.providers.Count; i++)
      ret += this.providers[i].CountHiddenLines();
     return ret;
    }
   public int FindNextLine(int line)
    {
     int r = int.MaxValue;
     for (int i = 0; i < this.providers.Count; i++)
      {
       int tmp = this.providers[i].FindNextLine(line);
       if (tmp < r)
        r = tmp;
      }
     return r;
    }
   public int CountRowsAt(int line)
    {
     int ret = 0;
     for (int i = 0; i < this.providers.Count; i++)
      ret += this.providers[i].CountRowsAt(line);
     return ret;
    }
   public void CollectLines(int line, List<IVirtualLine> lines)
    {
     for (int i = 0; i < this.providers.Count; i++)
      this.providers[i].CollectLines(line, lines);
    }
   public int GetExtraRows(int line)
    {
     int ret = 0;
     for (int i = 0; i < this.providers.Count; i++)
      ret += this.providers[i].GetExtraRows(line);
     return ret;
    }
   public ITextDecorator GetDecorator(int line)
    {
     for (int i = 0; i < this.providers.Count; i++)
      {
       ITextDecorator r = this.providers[i].GetDecorator(line);
       if (r != null)
        return r;
      }
     return null;
    }
   /// <summary>
   /// Every provider is called even after one reports a change, so each one sees the new position.
   /// </summary>
   public bool ApplyEditAt(int line, int column)
    {
     bool r = false;
     foreach (ILayoutProvider l in this.providers)
      if (l.ApplyEditAt(line, column))
       r = true;
     return r;
    }
  }

  /// <summary>
  /// True when the top row plus the visible rows reaches the line count, meaning the last line is
  /// on screen.
  /// </summary>
  public bool AtEnd
  {
   get
    {
     return this.TopLine + this.visibleLines >= this.LineCount;
    }
  }
 /// <summary>
 /// Setting only touches the bar when the value differs; layout is not recalculated here, so
 /// textBounds keeps its old size until the next layout.
 /// </summary>
 public bool VerticalScrollVisible
  {
   get
    {
     return this.verticalScrollBar.Visible;
    }
   set
    {
     if (this.verticalScrollBar.Visible != value)
      this.verticalScrollBar.Visible = value;
    }
  }

 public bool HorizontalScrollVisible
  {
   get
    {
     return this.horizontalScrollBar.Visible;
    }
   set
    {
     if (this.horizontalScrollBar.Visible != value)
      this.horizontalScrollBar.Visible = value;
    }
  }
 /// <summary>
 /// Shows or hides both scroll bars of the control.
 /// </summary>
 public bool ShowScrollbars
  {
   get
    {
     return this.verticalScrollBar.Visible || this.horizontalScrollBar.Visible;
    }
   set
    {
     this.verticalScrollBar.Visible = value;
     this.horizontalScrollBar.Visible = value;
    }
  }
 /// <summary>
 /// The browser itself takes no typed or pasted text; an editing subclass says otherwise.
 /// </summary>
 protected virtual bool IsReadOnly
  {
   get
    {
     return true;
    }
  }
 /// <summary>
 /// Hook for the text copied by CopySelection, taken in anchor-to-active order.
 /// </summary>
 protected virtual string GetTextBetween(TextPosition a, TextPosition b)
  {
   return this.document.GetTextBetween(a, b);
  }
 /// <summary>
 /// Puts the selected text on the clipboard; without keepSelection the selection is dropped.
 /// </summary>
 public void CopySelection(bool keepSelection)
  {
   if (!this.selectionActive || this.ActiveCursor == this.SelectionAnchor)
    return;
   ClipboardHelper.SetText(this.Handle, this.GetTextBetween(this.SelectionAnchor, this.ActiveCursor));
   if (!keepSelection)
    {
     this.selectionActive = false;
     this.OnSelectionChanged();
     this.InvalidateView();
    }
  }
 /// <summary>
 /// Inserts the clipboard text at the cursor unless the browser is read-only.
 /// </summary>
 public virtual void PasteClipboard()
  {
   if (this.IsReadOnly)
    return;
   string text = ClipboardHelper.GetText(this.Handle);
   if (string.IsNullOrEmpty(text))
    return;
   this.MoveCursorTo(this.document.InsertText(this.CursorPosition, text));
   this.RecalculateLayout();
   this.InvalidateView();
  }
 /// <summary>
 /// The new document replaces the old one and the widest line is measured again; cursor and
 /// selection positions are kept as they are.
 /// </summary>
 public virtual void SetDocument(TextEditor newDocument)
  {
   this.document = newDocument;
   this.ResetLayout();
  }
 /// <summary>
 /// Stores the column-mode cursor without repaint or event; callers repaint themselves.
 /// </summary>
 public void SetSecondaryCursor(TextPosition position)
  {
   this.secondaryCursor = position;
  }
 /// <summary>
 /// The new font makes the measurement cache stale, so RecalculateLayout measures the cell again. A
 /// visible caret is then hidden and shown again at the new position unless CaretHidden is set.
 /// </summary>
 protected override void OnFontChanged(EventArgs e)
  {
   base.OnFontChanged(e);
   this.RecalculateLayout();
   this.UpdateCaret();
   if (this.caret != null && this.caret.IsShown)
    {
     this.caret.Hide();
     if (!this.caretHidden)
      this.caret.Show();
    }
  }

 /// <summary>
 /// Releasing a button ends the drag suppression set after a double or triple click.
 /// </summary>
 protected override void OnMouseUp(MouseEventArgs e)
  {
   base.OnMouseUp(e);
   this.suppressedDragButton = MouseButtons.None;
  }
 /// <summary>
 /// Setting shows or hides the caret at once, whether or not the cursor is on screen.
 /// </summary>
 public bool CaretHidden
  {
   get
    {
     return this.caretHidden;
    }
   set
    {
     this.caretHidden = value;
     if (value)
      this.caret.Hide();
     else
      this.caret.Show();
    }
  }
 /// <summary>
 /// end false gives the earlier end of the selection and end true the later one; with no selection
 /// both give the cursor.
 /// </summary>
 public TextPosition GetSelectionEdge(bool end)
  {
   if (!this.selectionActive)
    return this.CursorPosition;
   bool x = this.ActiveCursor > this.SelectionAnchor;
   if (end)
    x = !x;
   if (!x)
    return this.ActiveCursor;
   return this.SelectionAnchor;
  }
 /// <summary>
 /// Searches line by line from start. The first line is searched from start.Column and later lines
 /// whole. With wrap, a second pass starts from the other end of the document. On a match it
 /// returns the match start; when a failureAction other than None is given it also selects the
 /// match and scrolls. A failed search returns (-1, -1).
 /// </summary>
 public TextPosition Find(TextPosition start, string text, bool backwards, bool ignoreCase, bool wrap, FindFailureAction failureAction = FindFailureAction.None)
  {
   if (this.document == null || this.document.Index == 0 || string.IsNullOrEmpty(text))
    return new TextPosition(-1, -1);
   int step = (backwards) ? -1 : 1;
   int startPos = start.Column;
   for (int iteration = 0; iteration < 2; iteration++)
    {
     int line = start.Line;
     while (line >= 0 && line < this.document.Index)
      {
       string str = this.document.GetLineText(line);
       if (str != null)
        {
         int pos;
         if (backwards)
          {
           // Backward search looks at the text ending at endPos; a startPos of -1 means from the
           // line end on later lines.
           int endPos = (startPos == -1) ? str.Length : startPos;
           pos = str.LastIndexOf(text, endPos, endPos + 1, (ignoreCase) ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
          }
         else
          {
           int startPos2 = (startPos == -1) ? 0 : startPos;
           pos = str.IndexOf(text, startPos2, (ignoreCase) ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
          }
         if (pos != -1)
          {
           TextPosition range = new TextPosition(pos, line);
           // Selecting a match puts the cursor at its start and the anchor at its end. In column
           // mode the secondary cursor is used instead.
           if (failureAction != FindFailureAction.None)
            {
             if (this.ColumnMode)
              {
               this.SetSecondaryCursor(range);
               this.UpdateSelection(true, new TextPosition(pos + text.Length, line), CursorChangeSource.Search);
               this.EnsureVisible(range);
              }
             else
              {
               this.SetCursorPosition(range, CursorChangeSource.Search);
               this.UpdateSelection(true, new TextPosition(pos + text.Length, line), CursorChangeSource.Search);
              }
             // Horizontal placement of the match. It scrolls to column 0 if the match ends within
             // the first screen, and shows the line end if the rest of a long line fits. Otherwise
             // it centres the match if that fits, else starts at the match. With 80 columns, a
             // 10-character match at 100 on a 300-character line gives LeftColumn (100 + 110) / 2
             // − 40 = 65.
             int curPos = pos + text.Length;
             if (curPos <= this.visibleColumns)
              this.LeftColumn = 0;
             else if (str.Length - pos < this.visibleColumns && str.Length > this.visibleColumns)
              this.LeftColumn = str.Length - this.visibleColumns;
             else if (text.Length < this.visibleColumns)
              {
               int center = (pos + curPos) / 2;
               this.LeftColumn = center - this.visibleColumns / 2;
              }
             else
              this.LeftColumn = pos;
            }
           return range;
          }
         startPos = -1;
        }
       line += step;
      }
     if (iteration == 0 && wrap)
      {
       start.Line = (backwards) ? this.document.Index - 1 : 0;
       startPos = -1;
      }
     else
      break;
    }
   // AppendAtEnd puts the cursor past the last line and drops the selection; column mode only
   // drops the selection.
   if (failureAction == FindFailureAction.AppendAtEnd)
    {
     if (this.ColumnMode)
      this.SetSelection(false, TextPosition.Empty);
     else
      {
       this.SetCursorPosition(new TextPosition(0, this.document.Index), CursorChangeSource.Search);
       this.UpdateSelection(false, this.CursorPosition, CursorChangeSource.Search);
      }
    }
    return new TextPosition(-1, -1);
  }

 /// <summary>
 /// Converts a character offset in the whole document into a position.
 /// </summary>
 public TextPosition GetLineStart(int offset)
  {
   return this.Document.GetPositionAtOffset(offset);
  }
 public int FirstVisibleLine
  {
   get
    {
     return this.firstVisibleLine;
    }
  }
 public int VisibleLineCount
  {
   get
    {
     return this.visibleLines;
    }
  }
 /// <summary>
 /// Raises OnSelectionChanged only when the anchor changes. Raises CursorMoved, with the cursor
 /// unchanged, when either the flag or the anchor changed, so listeners learn about selection
 /// changes too.
 /// </summary>
 protected void UpdateSelection(bool active, TextPosition anchor, CursorChangeSource source)
  {
   bool bc = false;
   TextPosition bd = this.cursorPosition;
   if (this.selectionActive != active)
    {
     bc = true;
     this.selectionActive = active;
    }
   if (this.selectionAnchor != anchor)
    {
     this.selectionAnchor = anchor;
     this.OnSelectionChanged();
     bc = true;
    }
   if (bc)
    {
     this.InvalidateView();
     this.OnCursorMoved(bd, this.cursorPosition, this.selectionActive, source);
    }
  }
 /// <summary>
 /// Unlike SetCursorPosition it has no early return and does not ask layout providers, but it still
 /// normalises, scrolls, raises the event and moves the caret.
 /// </summary>
 protected void SetCursorColumn(int column)
  {
   TextPosition oldPosition = this.cursorPosition;
   this.cursorPosition.Column = column;
   this.cursorPosition = this.NormalizePosition(this.cursorPosition);
   this.EnsureVisible(this.cursorPosition);
   this.OnCursorMoved(oldPosition, this.cursorPosition, this.selectionActive, CursorChangeSource.User);
   this.UpdateCaret();
  }
 private int RoundToInt(float value)
  {
   return (int)Math.Round(value);
  }
 /// <summary>
 /// Adjusts only positions on a line with a real row on screen: the decorator may move the
 /// position, and the column is cut back to the line length. Off-screen positions are returned
 /// unchanged.
 /// </summary>
 private TextPosition NormalizePosition(TextPosition position)
  {
   int idx = this.GetRowOfLine(position.Line);
   if (idx == -1)
    return position;
   if (this.lineSlots[idx].VirtualLine != null)
    position.Line = this.lineSlots[idx].LineIndex;
   if (this.lineSlots[idx].Decorator != null)
    position = this.lineSlots[idx].Decorator.AdjustPosition(this.document.GetLineText(position.Line), position);
   string line = this.document.GetLineText(position.Line);
   if (position.Column > line.Length)
    position.Column = line.Length;
   return position;
  }

  /// <summary>
  /// Row of a line's real slot, or -1 when the line has no real row on screen.
  /// </summary>
  private int GetRowOfLine
  (int line)
  {
   for (int i = 0; i < this.lineSlots.Length; i++)
    if (this.lineSlots[i].LineIndex == line && this.lineSlots[i].VirtualLine == null)
     return i;
   return -1;
  }
 /// <summary>
 /// Outside the view, GetPreviousLine falls back to the line just before the visible range that
 /// RebuildLineSlots recorded, and GetNextLine steps past the lines folded into the given one.
 /// </summary>
 public int GetPreviousLine(int line)
  {
   int z = this.GetRowOfLine(line);
   while ((--z) >= 0)
    if (this.lineSlots[z].VirtualLine == null)
     return this.lineSlots[z].LineIndex;
   return this.lineBeforeView;
  }
 public int GetNextLine(int line)
  {
   int z = this.GetRowOfLine(line);
   if (z == -1)
    return line + 1 + this.layoutComposite.GetExtraRows(line);
   while ((++z) < this.visibleLines)
    if (this.lineSlots[z].VirtualLine == null)
     return this.lineSlots[z].LineIndex;
   return this.lineAfterView;
  }
 private int FindLineAtRow(int row, out int skippedRows, out int previousLine)
  {
   int i = 0;
   int screenOffset = 0;
   int prevLineNum = 0;
   while (true)
    {
     if (screenOffset == row)
      {
       skippedRows = -1;
       previousLine = prevLineNum;
       return i;
      }
     else if (screenOffset > row)
      {
       skippedRows = screenOffset - row;
       previousLine = prevLineNum;
       return prevLineNum;
      }
     prevLineNum = i;

     int nextVirtualPos = this.layoutComposite.FindNextLine(Math.Min(i, 0));
     if (nextVirtualPos == -1)
      nextVirtualPos = this.document.Index;
     int available = nextVirtualPos - i;
     if (available > 0)
      {
       int b2 = Math.Min(available, row - screenOffset);
       i += b2;
       screenOffset += b2;
       prevLineNum = i - 1;
       continue;
      }
     else
      i = i + this.layoutComposite.GetExtraRows(i);
     screenOffset += this.layoutComposite.CountRowsAt(i);
     i++;
     screenOffset++;
    }
  }
 private int GetRowOffsetOfLine(int line)
  {
   int i = 0;
   int screenOffset = 0;
   while (true)
    {
     if (i >= line)
      return screenOffset;

     int nextVirtualPos = this.layoutComposite.FindNextLine(i);
     if (nextVirtualPos == -1)
      nextVirtualPos = this.document.Index;
     int available = nextVirtualPos - i;
     if (available > 0)
      {
       int b = Math.Min(available, line - i);
       i += b;
       screenOffset += b;
       continue;
      }
     else
      i = i + this.layoutComposite.GetExtraRows(i);
     screenOffset += this.layoutComposite.CountRowsAt(i);
     i++;
     screenOffset++;
    }
  }
 /// <summary>
 /// Fills one slot per visible row, starting from the row at VerticalOffset. If that row is inside
 /// virtual rows, the remaining virtual lines of their owner come first. Then each real line is
 /// placed, followed by its virtual lines and stepped past its folded lines, until the rows are
 /// full. Rows past the end get -1. Virtual lines that do not fit are cut off.
 /// </summary>
 internal void RebuildLineSlots()
  {
   if (this.lineSlots == null || this.lineSlots.Length != this.visibleLines)
    this.lineSlots = new LineSlot[this.visibleLines];
   int firstLine = this.VerticalOffset;
   int xb;
   if (this.layoutComposite == null)
    {
     this.firstVisibleLine = firstLine;
     this.lastVisibleLine = firstLine + this.visibleLines;
     for (xb = 0; xb < this.visibleLines; xb++)
      {
       this.lineSlots[xb].LineIndex = firstLine + xb;
       this.lineSlots[xb].VirtualLine = null;
       this.lineSlots[xb].Decorator = null;
      }
     this.lineBeforeView = firstLine == 0 ? firstLine : firstLine - 1;
     this.lineAfterView = firstLine + this.visibleLines;
     return;
    }
   int skippedItems;
   // lineBeforeView is filled in directly by FindLineAtRow.
   int nextLine = this.FindLineAtRow(firstLine, out skippedItems, out this.lineBeforeView);
   int screenLine = 0;
   List<IVirtualLine> al = new List<IVirtualLine>();
   if (skippedItems != -1)
    {
     this.layoutComposite.CollectLines(nextLine, al);
     // Only the last skippedItems virtual lines of the owner are shown, since the earlier ones are
     // above the view.
     for (xb = al.Count - skippedItems; xb < al.Count; xb++)
      {
       this.lineSlots[screenLine].LineIndex = nextLine;
       this.lineSlots[screenLine].VirtualLine = al[xb];
       this.lineSlots[screenLine].Decorator = null;
       screenLine++;
      }
     nextLine += 1 + this.layoutComposite.GetExtraRows(nextLine);
    }
   this.firstVisibleLine = nextLine;
   al.Clear();

   int ch = nextLine;
   while (screenLine < this.visibleLines)
    {
     this.lineSlots[screenLine].VirtualLine = null;
     this.lineSlots[screenLine].LineIndex = nextLine;
     this.lineSlots[screenLine].Decorator = this.layoutComposite.GetDecorator(nextLine);
     this.layoutComposite.CollectLines(nextLine, al);
     if (al.Count > 0)
      {
       for (int k = 0; k < al.Count; k++)
        {
         if ((++screenLine) >= this.visibleLines)
          break;
         this.lineSlots[screenLine].VirtualLine = al[k];
         this.lineSlots[screenLine].LineIndex = nextLine;
         this.lineSlots[screenLine].Decorator = null;
        }
       al.Clear();
      }
     ch = nextLine;
     nextLine += 1 + this.layoutComposite.GetExtraRows(nextLine);
     screenLine++;
     if (nextLine >= this.document.Index)
      {
       for (; screenLine < this.visibleLines; screenLine++)
        {
         this.lineSlots[screenLine].VirtualLine = null;
         this.lineSlots[screenLine].LineIndex = -1;
         this.lineSlots[screenLine].Decorator = null;
        }
      }
    }
   // lastVisibleLine is the last real line placed; lineAfterView is where the next downward step
   // would go.
   this.lineAfterView = nextLine;
   this.lastVisibleLine = ch;
  }
 /// <summary>
 /// Raised on cursor and selection changes with the old and new cursor and whether a selection is
 /// active.
 /// </summary>
 public event CursorMovedHandler CursorMoved;
 protected virtual void OnCursorMoved(TextPosition oldPosition, TextPosition newPosition, bool hasSelection, CursorChangeSource source)
  {
   if (this.CursorMoved != null)
    this.CursorMoved(this, oldPosition, newPosition, hasSelection);
  }
 public event TabNavigatedHandler TabNavigated;
 protected virtual void RaiseTabNavigated(bool backward)
  {
   if (this.TabNavigated != null)
    this.TabNavigated(this, backward);
  }
 /// <summary>
 /// Grows inner uniformly toward outer, by the smallest gap on any side, scaled by step/steps. With
 /// a smallest gap of 40 pixels, step 5 of 10 widens each side by 20.
 /// </summary>
 private Rectangle GetFlashRect(Rectangle inner, Rectangle outer, int step, int steps)
  {
   int g = Math.Min(inner.Top - outer.Top, outer.Bottom - inner.Bottom);
   int h = Math.Min(inner.Left - outer.Left, outer.Right - inner.Right);
   h = g = Math.Min(h, g);
   h = h * step / steps;
   g = g * step / steps;
   return new Rectangle(inner.Left - h, inner.Top - g, inner.Width + 2 * h, inner.Height + 2 * g);
  }

 /// <summary>
 /// Draws a black box around the word plus up to three rings for the counter, the counter minus 2
 /// and minus 4. As the counter falls, the rings close in on the word.
 /// </summary>
 private void DrawFlash(Graphics g)
  {
   g.DrawRectangle(Pens.Black, this.flashRect);
   for (int i = 0; i < 3; i++)
    {
     int j = this.flashCounter - i * 2;
     if (j >= 0 && j <= ReadonlyTextBrowser.FlashSteps)
      g.DrawRectangle(this.highlightPen, this.GetFlashRect(this.flashRect, this.ClientRectangle, j, ReadonlyTextBrowser.FlashSteps));
    }
  }
 /// <summary>
 /// Sixteen ticks span the duration, so 800 ms gives a 50 ms interval. The control is captured to a
 /// bitmap first, then the flash rectangle is set from the cursor to the end of its word, or to the
 /// line end when the word continues on the next line.
 /// </summary>
 public void StartFlash(int duration)
  {
   this.flashTimer.Interval = (int)Math.Ceiling(duration / 16.0);
   this.flashCounter = 16;
   this.flashTimer.Enabled = true;
   Bitmap j = new Bitmap(this.Width, this.Height);
   this.DrawToBitmap(j, this.ClientRectangle);
   this.flashSnapshot?.Dispose();
   this.flashSnapshot = j;
   int f;
   if (!this.TryGetVisibleRow(this.CursorPosition, out f))
    f = 0;
   Point epos = Point.Round(this.GetPointAt(f, this.CursorPosition.Line));
   TextPosition end = this.GetMovedPosition(EditorKey.WordRight);
   if (end.Line == this.CursorPosition.Line)
    f = this.document.GetColumnAt(end.Line, end.Column, this.TabSize);
   else
    f = this.document.GetColumnAt(this.CursorPosition.Line, int.MaxValue, this.TabSize);
   int endx = (int)this.GetColumnX(f);
   this.flashRect = new Rectangle(epos.X, epos.Y, endx - epos.X, (int)this.charSize.Height);
  }
 /// <summary>
 /// When the count reaches 0 the timer stops and the snapshot is dropped, so the next paint shows
 /// live text again.
 /// </summary>
 private void OnFlashTimerTick(object sender, EventArgs e)
  {
   if (--flashCounter == 0)
    {
     this.flashTimer.Enabled = false;
     this.flashSnapshot?.Dispose();
     this.flashSnapshot = null;
    }
   this.InvalidateView();
  }
 /// <summary>
 /// Centres the cursor's line vertically, and scrolls horizontally too outside column mode.
 /// </summary>
 public void ScrollCaretIntoView()
  {
   this.ScrollIntoView(this.CursorPosition, true);
  }
 public Rectangle HighlightBounds
  {
   get
    {
     return this.highlightBounds;
    }
   set
    {
     this.highlightBounds = value;
    }
  }
 Control IEditorHost.HostControl
  {
   get
    {
     return this;
    }
  }
 /// <summary>
 /// Clears any selection first, so the move does not leave a range behind.
 /// </summary>
 public void MoveToLastLine(bool atLineStart)
  {
   int ln = this.document.Index - 1;
   TextPosition newCursor = new TextPosition(0, ln);
   if (!atLineStart)
    newCursor.Column = this.document.GetLineText(ln).Length;
   if (this.selectionActive)
    this.SetSelection(false, new TextPosition());
   this.MoveCursorTo(newCursor);
   this.EnsureVisible(newCursor);
  }
 /// <summary>
 /// components owns the flash timer, so disposing it stops the flash.
 /// </summary>
 protected override void Dispose(bool disposing)
  {
   if (disposing && this.components != null)
    this.components.Dispose();
   base.Dispose(disposing);
  }
 /// <summary>
 /// Creates the flash timer inside components and wires its tick, then sets the default font,
 /// colours, margins and size.
 /// </summary>
 private void InitializeComponent()
  {
   this.components = new Container();
   this.flashTimer = new System.Windows.Forms.Timer(this.components);
   this.SuspendLayout();
   this.flashTimer.Interval = 1;
   this.flashTimer.Tick += new EventHandler(this.OnFlashTimerTick);
   this.AutoScaleDimensions = new SizeF(10F, 18F);
   this.AutoScroll = true;
   this.BackColor = SystemColors.Window;
   this.Font = new Font("Courier New", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
   this.Margin = new Padding(5, 4, 5, 4);
   this.Name = "ReadonlyTextBrowser";
   this.Size = new Size(673, 492);
   this.ResumeLayout(false);
  }
}
