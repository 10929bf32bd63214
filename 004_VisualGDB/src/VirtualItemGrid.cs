/*
 * Shows a flat list of GridItem objects in a virtual-mode DataGridView, plus a few small helper
 * types. Rows map to items through a list that is built lazily from an ItemCache and dropped
 * whenever the cache reports a change. Cell value, push, edit, click and paint lookups go through
 * that mapping, and the item reaches the base handlers inside derived event-args objects.
 * SuspendUpdates nests a counter, so refreshes and reselections requested meanwhile wait until the
 * last suspender is disposed. A separate helper finds the cell under a context menu and copies its
 * text.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;


public class VirtualItemGrid : DataGridBase, IItemContainer, IItemGrid {

	public delegate void RowPaintingHandler(object sender, GridItem t, DataGridViewRow r);
	public event RowPaintingHandler RowPainting;
	public object UserData { get; set; }

	/// <summary>
	/// Created in the constructor with this grid passed to the factory; it supplies the flattened
	/// item list through GetVector.
	/// </summary>
	public readonly ItemCache cache;

	protected ItemColumn ItemColumn;
	/// <summary>
	/// Row-to-item list in display order; null means stale, and the next lookup rebuilds it.
	/// </summary>
	List<GridItem> m_allProps;
	/// <summary>
	/// Item under the first selected cell, kept so that a rebuilt list can report the item's new
	/// row index.
	/// </summary>
	GridItem m_selectedProp;
	/// <summary>
	/// Nesting depth of live UpdateSuspender objects; while it is above zero, RefreshItems and
	/// SelectItem only record their request.
	/// </summary>
	int m_delayCount;
	bool m_callbackDelayReset;
	GridItem m_callbackDelayReposition;

	public VirtualItemGrid() {
		AllowUserToAddRows = false;
		AllowUserToDeleteRows = false;
		// In virtual mode, cell values come from OnCellValueNeeded and edits go to
		// OnCellValuePushed instead of being stored in rows.
		VirtualMode = true;
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
		SetStyle(ControlStyles.EnableNotifyMessage, true);
		cache = ItemCacheFactory.Create(this);
		// Rows created from this template are PaintingRow instances, which raise RowPainting
		// before they draw.
		RowTemplate = new PaintingRow();
	}

	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		if (DpiAwareForm.RequiresDpiScaling) {
			// Header height is scaled only when it is not auto-sized; for example, 23 px at factor
			// 1.5 becomes ceil(34.5) = 35.
			if (ColumnHeadersHeightSizeMode != DataGridViewColumnHeadersHeightSizeMode.AutoSize)
				ColumnHeadersHeight = (int)Math.Ceiling(ColumnHeadersHeight * DpiAwareForm.DpiScaleFactor.Height);
		}
    }

    protected override void OnColumnAdded(DataGridViewColumnEventArgs e) {
		base.OnColumnAdded(e);
		// Only the first ItemColumn added becomes the tree column; later ones take the
		// ordinary-column path in value lookup.
		if (e.Column is ItemColumn && ItemColumn == null)
			ItemColumn = (ItemColumn)e.Column;
    }

    public void ClearItems() {
		cache.Clear();
		m_allProps = null;
		// Dropping the list and zeroing RowCount leaves no rows whose values could be requested
		// against old data.
		RowCount = 0;
	}

	/// <summary>
	/// Returns -1 without work when the list is current; otherwise it asks the cache for the items
	/// and for the row of m_selectedProp. So only an actual rebuild can report a row to select.
	/// </summary>
	int RefreshPropVector() {
		if (m_allProps != null)
			return -1;
		List<GridItem> allProps = new List<GridItem>();
		int toSelect = -1;
		cache.GetVector(allProps, m_selectedProp, ref toSelect);
		m_allProps = allProps;
		return toSelect;
	}

	/// <summary>
	/// Rebuilds if stale, then returns null for any row out of range, including -1 for header
	/// cells.
	/// </summary>
	GridItem RowToProp(int row) {
		RefreshPropVector();
		if (m_allProps == null || row >= m_allProps.Count || row < 0)
			return null;
		return m_allProps[row];
	}

	public event EventHandler<ItemValueArgs> ItemValueRequested;
	protected override void OnCellValueNeeded(DataGridViewCellValueEventArgs e) {
		if (Columns[e.ColumnIndex] == ItemColumn) {
			if (Rows[e.RowIndex].Cells[e.ColumnIndex] is ItemCell) {
				GridItem prop = RowToProp(e.RowIndex);
				if (prop != null) {
					StateSnapshot fs = ((IChangeNotifier2)prop).GetSnapshot(CellKind.Default);
					// Items that are not IndexedItem get position -1.
					fs.Position = (prop as IndexedItem)?.Position ?? -1;
					if (ItemValueRequested != null) {
						// Subscribers may replace the snapshot label through Note, which is copied
						// back below.
						ItemValueArgs args = new ItemValueArgs(){ Item = prop, Note = fs.Label};
						ItemValueRequested(this, args);
						fs.Label = args.Note;
					}
					e.Value = fs;
					return;
				}
			}
		}
		else {
			GridItem prop = RowToProp(e.RowIndex);
			if (prop == null)
				return;
			// Other columns are filled by base-event subscribers, which see the item and whatever
			// value they set is copied to the grid's args.
			CellValueArgs arg1 = new CellValueArgs(e, prop);
			base.OnCellValueNeeded(arg1);
			e.Value = arg1.Value;
		}
	}

	protected override void OnCellValuePushed(DataGridViewCellValueEventArgs e) {
		GridItem prop = RowToProp(e.RowIndex);
		if (prop != null) {
			CellValueArgs arg = new CellValueArgs(e, prop); 
			// The args constructor copies only the indices, so the pushed value is set here.
			arg.Value = e.Value;
			base.OnCellValuePushed(arg);
		}
    }

    protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e) {
		GridItem prop = RowToProp(e.RowIndex);
		if (prop == null)
			return;
		CellBeginEditArgs arg;
		arg = new CellBeginEditArgs(e, prop);
		base.OnCellBeginEdit(arg);
		// Rows without an item never reach the base handler and are not cancelled.
		e.Cancel = arg.Cancel;
    }

	public event ItemMouseHandler ItemMouseAction;

	protected override void OnMouseClick(MouseEventArgs e) {
		bool handled = false;
		OnMouseInformation(e, false, ref handled);
		if (!handled)
			base.OnMouseClick(e);
	}

	protected override void OnMouseDoubleClick(MouseEventArgs e) {
		bool handled = false;
		OnMouseInformation(e, true, ref handled);
		if (!handled)
			base.OnMouseDoubleClick(e);
	}

	/// <summary>
	/// Walks the columns summing widths to find the one under X; with widths 100 and 200, X = 150
	/// lands in the second column at offset 50. Visible rows are then scanned with a running Y that
	/// starts at the first displayed row's top.
	/// </summary>
	void OnMouseInformation(MouseEventArgs e, bool isDblClick, ref bool handled) {
		int w = 0;
		foreach (DataGridViewColumn col in Columns) {
			if (w <= e.X && e.X <= w + col.Width) {
				if (col is ItemColumn) {
					if (ItemMouseAction != null) {
						int y = -1;
						int firstRow = FirstDisplayedScrollingRowIndex;
						// Clamped so the scan never runs past the last row.
						int lastRow = Math.Min(RowCount, FirstDisplayedScrollingRowIndex + DisplayedRowCount(true));
						for (int row = firstRow; row < lastRow; row++) {
							if (y == -1)
								y = GetRowDisplayRectangle(row, false).Top;
							DataGridViewRow r = Rows[row];
							if (e.Y >= y && e.Y < y + r.Height) {
								GridItem prop = RowToProp(r.Index);
								DataGridViewCell cell = this[col.Index, r.Index];
								int x = e.X - w;
								Padding padding = cell.InheritedStyle.Padding;
								// A hit inside the cell's left padding is reported separately from
								// a hit on the text area.
								bool hitIcon = x < padding.Left;
								if (prop != null)
									ItemMouseAction(this, new ItemMouseArgs(e.Button, e.Clicks, e.X, e.Y, e.Delta, prop, cell, hitIcon, isDblClick));
							}
							y += r.Height;
						}
					}
					// Marked handled even without subscribers, so the base click never runs for
					// the item column.
					handled = true;
				}
				break;
			}
			w += col.Width;
		}
	}

    protected override void OnKeyDown(KeyEventArgs e) {
		// Right expands and Left collapses the selected item before the base key navigation runs.
		if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) {
			GridItem prop = SelectedItem;
			if (prop != null)
				prop.IsExpanded = e.KeyCode == Keys.Right;
		}
		base.OnKeyDown(e);
    }

    protected override void OnCellClick(DataGridViewCellEventArgs e) {
		// Header clicks raise ColumnHeaderClick and skip the base handler.
		if (e.RowIndex == -1) {
			if (ColumnHeaderClick != null)
				ColumnHeaderClick(this, new ColumnHeaderArgs() {ColumnIndex = e.ColumnIndex});
			return;
		}

		GridItem prop = RowToProp(e.RowIndex);
		if (prop != null) {
			CellItemArgs arg = new CellItemArgs(e, prop);
			base.OnCellClick(arg);
		}
	}

	public event EventHandler<ColumnHeaderArgs> ColumnHeaderClick;

	protected override void OnCellDoubleClick(DataGridViewCellEventArgs e) {
		GridItem prop = RowToProp(e.RowIndex);
		if (prop != null) {
			CellItemArgs arg = new CellItemArgs(e, prop);
			base.OnCellDoubleClick(arg);
		}
    }

	public void HandleCacheChange(CacheChangeArgs edit) {
		// Only item-change events whose item is expanded are forwarded.
		if (edit is CacheChangeArgs.ItemChangeEvent && edit.Args.IsExpanded)
			ItemChanged?.Invoke(this, edit.Args);
		m_allProps = null;
		RefreshItems();
	}

	public void RefreshItems() {
		// Deferred while suspended; the last suspender's Dispose performs one refresh.
		if (m_delayCount > 0) {
			m_callbackDelayReset = true;
			return;
		}
		int toSel = RefreshPropVector();
		int firstdisp = FirstDisplayedScrollingRowIndex;
		// Setting RowCount to 0 and back makes the grid discard its rows and request every value
		// again; the scroll row is restored if it is still in range.
		RowCount = 0;
		RowCount = m_allProps.Count;
		if (firstdisp != -1 && firstdisp < RowCount)
			FirstDisplayedScrollingRowIndex = firstdisp;
		// toSel is -1 when the list was already current. For example, if toSel is 7 and rows 0–5
		// are displayed, row 7 becomes the top row.
		if (toSel != -1 && toSel < Rows.Count) {
			// Clears the first cell and selects column 0 of the reported row.
			this[0, 0].Selected = false;
			this[0, toSel].Selected = true;
			if (toSel < FirstDisplayedScrollingRowIndex || toSel >= FirstDisplayedScrollingRowIndex + DisplayedRowCount(false))
				FirstDisplayedScrollingRowIndex = toSel;
		}
	}

	protected override void OnSelectionChanged(EventArgs e) {
		RefreshPropVector();
		if (m_allProps == null || SelectedCells.Count < 1 || SelectedCells[0].RowIndex >= m_allProps.Count)
			m_selectedProp = null;
		else
			m_selectedProp = m_allProps[SelectedCells[0].RowIndex];
		base.OnSelectionChanged(e);
	}

	protected override void OnCellMouseDown(DataGridViewCellMouseEventArgs e) {
		// A mouse-down inside the item column's left padding toggles expansion, but only for items
		// that have sub-properties or a SirepDirFolder. The base handler runs before the toggle.
		if (e.ColumnIndex != -1 && e.RowIndex != -1 && Columns[e.ColumnIndex] is ItemColumn) {
			if (e.Location.X < this[e.ColumnIndex, e.RowIndex].InheritedStyle.Padding.Left) {
				RefreshPropVector();
				GridItem prop = RowToProp(e.RowIndex);
				if (prop == null)
					return;
				base.OnCellMouseDown(e);
				if (prop.SubProperties.Count > 0 || prop.SirepDirFolder != null)
					prop.IsExpanded = !prop.IsExpanded;
				return;
			}
		}
		base.OnCellMouseDown(e);
	}

	/// <summary>
	/// Dispose the returned object to end the suspension; suspensions may nest.
	/// </summary>
	public IDisposable SuspendUpdates() {
		return new UpdateSuspender(this);
	}

	public GridItem SelectedItem {
		get {
			if (SelectedCells.Count < 1)
				return null;
			else
				return RowToProp(SelectedCells[0].RowIndex);
		}
	}

	public void SelectItem(GridItem prop) {
		// While suspended, only the latest requested item is kept.
		if (m_delayCount > 0) {
			m_callbackDelayReposition = prop;
			return;
		}
		RefreshPropVector();
		int index = m_allProps?.IndexOf(prop) ?? -1;
		if (index < 0 || index >= Rows.Count)
		    return;
		ClearSelection();
		Rows[index].Selected = true;
		try {
			// Puts the item about five rows below the top, so index 3 gives top row 0; any
			// exception from scrolling is swallowed.
			FirstDisplayedScrollingRowIndex = Math.Max(0, index - 5);
		} catch {}
    }

    public List<GridItem> SelectedItems {
		get {
			var ret = new List<GridItem>();
			if (SelectedRows != null)
				foreach (DataGridViewRow r in SelectedRows)
					ret.Add(RowToProp(r.Index));
			return ret;
		}
	}

	public delegate void ItemChangedHandler(object sender, GridItem item);
	public delegate void ItemMouseHandler(object sender, ItemMouseArgs e);
    public event ItemChangedHandler ItemChanged;

	/// <summary>
	/// Called by PaintingRow before each row paints.
	/// </summary>
	protected void RaiseRowPainting(DataGridViewRow r, int idx) {
		GridItem prop = RowToProp(idx);
		if (prop == null)
			return;
		if (RowPainting != null)
			RowPainting(this, prop, r);
	}

	public bool IsItemSelectable(int row) {
		// A row counts as selectable only while its item is collapsed.
		return !RowToProp(row).IsExpanded;
	}

	protected override bool ProcessDialogKey(Keys keyData) {
		// Wrapping key and mouse handling batches the refreshes triggered by selection changes
		// into one on dispose.
		using (SuspendUpdates()) {
			return base.ProcessDialogKey(keyData);
		}
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		using (SuspendUpdates()) {
			base.OnMouseDown(e);
		}
	}

	private class PaintingRow : DataGridViewRow {
		protected override void Paint(Graphics inGraphics, Rectangle clipBounds, Rectangle rowBounds, int rowIndex, DataGridViewElementStates rowState, bool isFirstDisplayedRow, bool isLastVisibleRow) {
			if (DataGridView is VirtualItemGrid)
				(DataGridView as VirtualItemGrid).RaiseRowPainting(this, rowIndex);
			base.Paint(inGraphics, clipBounds, rowBounds, rowIndex, rowState, isFirstDisplayedRow, isLastVisibleRow);
		}
	}

	public class CellValueArgs : DataGridViewCellValueEventArgs {
		public readonly GridItem Item;
		public CellValueArgs(DataGridViewCellValueEventArgs o, GridItem prop) : base(o.ColumnIndex, o.RowIndex) {
			Item = prop;
		}
	}

	public class CellBeginEditArgs : DataGridViewCellCancelEventArgs {
		public readonly GridItem Item;
		public CellBeginEditArgs(DataGridViewCellCancelEventArgs o, GridItem prop) : base(o.ColumnIndex, o.RowIndex) {
			Item = prop;
		}
	}

	public class CellItemArgs : DataGridViewCellEventArgs {
		public readonly GridItem Item;
		public CellItemArgs(DataGridViewCellEventArgs o, GridItem prop) : base(o.ColumnIndex, o.RowIndex) {
			Item = prop;
		}
	}

	public class ItemValueArgs : EventArgs {
		public GridItem Item;
		public string Note;	
	}

	public class ItemMouseArgs : MouseEventArgs {
		public readonly GridItem Item;
		public readonly bool InPadding;
		public readonly DataGridViewCell Cell;
		public readonly bool IsDoubleClick;

		public ItemMouseArgs(MouseButtons buttons, int clicks, int x, int y, int delta, GridItem prop, DataGridViewCell cell, bool hitIcon, bool isDoubleClick) : base(buttons, clicks, x, y, delta) {
			Item = prop;
			Cell = cell;
			InPadding = hitIcon;
			IsDoubleClick = isDoubleClick;
		}
	}

	public class ColumnHeaderArgs : EventArgs {
		public int ColumnIndex;
	}

	private class UpdateSuspender : IDisposable {
		readonly VirtualItemGrid m;

		public UpdateSuspender(VirtualItemGrid m) {
			this.m = m;
			// Interlocked keeps the count consistent when suspensions nest.
			Interlocked.Increment(ref m.m_delayCount);
		}

		public void Dispose() {
			// Only the outermost dispose acts: a full refresh if one was requested, otherwise just
			// a repaint.
			if (Interlocked.Decrement(ref m.m_delayCount) == 0) {
				if (m.m_callbackDelayReset) {
					m.RefreshItems();
				}
				else
					m.Invalidate();
				m.m_callbackDelayReset = false;
				// Replayed after the refresh so the index is looked up in the rebuilt list; the
				// counter is zero here, so SelectItem runs immediately.
				if (m.m_callbackDelayReposition != null) {
					m.SelectItem(m.m_callbackDelayReposition);
					m.m_callbackDelayReposition = null;
				}
			}
		}
	}
}

public class IndexedItem : GridItem {
	/// <summary>
	/// Defaults to -1, which the snapshot receives as its position when it is never set.
	/// </summary>
	private int m_icon = -1;

	public IndexedItem(string name) : base(name){}

	public int Position {
		get { return m_icon; }
		set { m_icon = value; }
	}
}

public class ContextMenuHelper {
	public static void CopyCellText(ContextMenuStrip src) {
		if (src == null) {
			return;
		}

		DataGridViewCell cell = GetCellFromMenu(src);
		// Nothing is copied for a missing cell, a null value or an image value.
		if (cell == null || cell.Value == null || cell.Value is Image) {
			return;
		}
		System.Windows.Forms.Clipboard.SetText(cell.Value.ToString());
	}

	public static DataGridViewCell GetCellFromMenu(ContextMenuStrip src) {
		if (!(src.SourceControl is DataGridView)) {
			return null;
		}
		DataGridView grid = src.SourceControl as System.Windows.Forms.DataGridView;
		// Converts the menu's screen location into grid client coordinates; a menu at (500,300)
		// over a grid whose origin is at (400,200) gives (100,100).
		Point zero = grid.PointToScreen(System.Drawing.Point.Empty);
		Point inGridPos = new System.Drawing.Point(src.Location.X - zero.X, src.Location.Y - zero.Y);
		DataGridView.HitTestInfo hit = grid.HitTest(inGridPos.X, inGridPos.Y);
		// Header hits and positions outside the grid's rows and columns yield null.
		if (hit == null || hit.ColumnIndex < 0 || hit.RowIndex < 0 || hit.ColumnIndex >= grid.ColumnCount || hit.RowIndex >= grid.RowCount)
			return null;
		return grid.Rows[hit.RowIndex].Cells[hit.ColumnIndex];
	}
}

public class PaintableItem : GridItem {
	public PaintableItem(string name) : base(name) {}

	/// <summary>
	/// The base version draws nothing and returns false.
	/// </summary>
	public virtual bool PaintCell(Graphics g, string name, Font f, Brush friendlyBrush, Rectangle r, int pad, bool active) {
		return false;
	}
}
