/*
 * Draws a scrollable, filterable list of property groups without a live control per entry. One
 * shared template control of each kind is filled with an entry's default value and rendered into a
 * bitmap, which is then painted at the entry's computed position. LoadProperties and Filter first
 * rebuild the per-group filter states and then the layout regions; those regions' tops and heights
 * drive both painting and hit testing. Moving the mouse selects the group or entry under the
 * pointer, which is repainted in enabled colors. Pressing the button copies the selection into a
 * new group, and the next move drags it as a copy.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Dravidor.GUI;

public class PropertyListEditor2 : DpiAwareControl
{
	/// <summary>
	/// Parallel to PropertyGroups by index; EntryMatches holds one flag per property of the group,
	/// in the same order.
	/// </summary>
	protected class GroupFilterState { public bool IsVisible; public List<bool> EntryMatches = new List<bool>(); };
	protected List<GroupFilterState> groupStates = new List<GroupFilterState>();
	/// <summary>
	/// For a group region, Top is in content coordinates and Index is the group's position. For a
	/// child region, Top is relative to its group's top and Index is the property's position within
	/// the group.
	/// </summary>
	protected class LayoutRegion
	{
		public int Top;
		public List<LayoutRegion> Children = new List<LayoutRegion>();
		public int Index;
		public int Height;
	};
	protected List<LayoutRegion> layouts = new List<LayoutRegion>();
	/// <summary>
	/// These are drawing templates kept disabled so they render grayed. They are not placed among
	/// this control's children here.
	/// </summary>
	protected PropertyGroupControl groupHeader = new PropertyGroupControl();
	protected Label nameLabel = new Label();
	protected CheckBox booleanBox = new CheckBox();
	protected ComboBox enumBox = new ComboBox();
	protected TextBox stringBox = new TextBox();
	protected NumericUpDown integerBox = new NumericUpDown();
	protected PropertyList properties;
	protected bool isDragging;
	protected PropertyGroup dragData;
	/// <summary>
	/// -1 means nothing is selected. A selected group with selectedEntry -1 means the pointer is
	/// over the group but not over any entry.
	/// </summary>
	protected int selectedGroup = -1;
	protected int selectedEntry = -1;
	private IContainer components;
	protected static int ItemSpacing = 9;
	protected static int GroupSpacing = 6;
	/// <summary>
	/// ContentPadding.Top is where the first entry starts inside a group's region.
	/// </summary>
	protected static Padding ContentPadding = new Padding(3, 28, 3, 6);
	/// <summary>
	/// With ItemSpacing 9, integer division gives 4 pixels above and below each entry for hit
	/// testing.
	/// </summary>
	protected static Padding HighlightPadding = new Padding(0, ItemSpacing / 2, 0, ItemSpacing / 2);

	public PropertyList Properties => properties;

	public PropertyListEditor2()
	{
		InitializeComponent();
		// Template heights are fixed here because GetEntryHeight reads them to build the layout.
		booleanBox.Height = booleanBox.PreferredSize.Height;
		nameLabel.Height = nameLabel.PreferredHeight;
		booleanBox.Enabled = enumBox.Enabled = groupHeader.Enabled = nameLabel.Enabled = integerBox.Enabled = stringBox.Enabled = false;
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		SetStyle(ControlStyles.EnableNotifyMessage, true);
	}

	protected override void OnNotifyMessage(Message m)
	{
		//Filter out the WM_ERASEBKGND as it causes stupid flickering
		if (m.Msg != 0x14)
			base.OnNotifyMessage(m);
	}

	public void LoadProperties(PropertyList list)
	{
		// With a null or empty list nothing is drawn afterwards, but AutoScrollMinSize keeps its
		// previous value.
		properties = null;
		layouts.Clear();
		if (list == null || list.PropertyGroups.Count == 0)
			return;
		properties = list;
		ApplyFilter(null);		//Forces reallocation of groupStates

		int FullHeight = ComputeLayout();
		AutoScrollMinSize = new Size(0, FullHeight);
	}

	/// <summary>
	/// Stacks the visible groups downward from Padding.Top, sizing each from its matching entries
	/// plus spacing and padding. For example, two string entries of height 20 move CurY from 28 to
	/// 57 to 86, so Height = 86 - 9 + 6 = 83. Requires groupStates to match the current properties.
	/// </summary>
	protected int ComputeLayout()
	{
		layouts.Clear();
		int y = Padding.Top;

		for (int i = 0; i < properties.PropertyGroups.Count; i++)
		{
			if (groupStates[i].IsVisible)
			{
				layouts.Add(new LayoutRegion() { Index = i, Top = y });

				int CurY = ContentPadding.Top;
				for (int j = 0; j < properties.PropertyGroups[i].Properties.Count; j++)
				{
					if (groupStates[i].EntryMatches[j])
					{
						int FieldHeight = GetEntryHeight(properties.PropertyGroups[i].Properties[j]);
						layouts[layouts.Count - 1].Children.Add(new LayoutRegion() { Index = j, Top = CurY, Height = FieldHeight });
						CurY += FieldHeight + ItemSpacing;
					}
				}

				int Height = CurY - ItemSpacing + ContentPadding.Bottom;
				layouts[layouts.Count - 1].Height = Height;
				y += (Height + GroupSpacing);
			}
		}

		// This removes the spacing after the last group. With no visible groups, the total is 3 -
		// 6 + 3 = 0.
		int AbsoluteHeight = y - GroupSpacing;
		return AbsoluteHeight + Padding.Bottom;
	}

	/// <summary>
	/// Rebuilds groupStates from scratch so its count follows PropertyGroups, and requires
	/// properties to be set. Without a filter every group and entry is visible; otherwise
	/// FilterGroup decides.
	/// </summary>
	protected void ApplyFilter(string filter)
	{
		groupStates.Clear();
		if (string.IsNullOrEmpty(filter))
		{
			if (properties.PropertyGroups != null)
			{
				foreach (var g in properties.PropertyGroups)
				{
					groupStates.Add(new GroupFilterState() { IsVisible = true });
					if (g.Properties != null)
						foreach (var f in g.Properties)
							groupStates[groupStates.Count - 1].EntryMatches.Add(true);
				}
			}
		}
		else
		{
			if (properties.PropertyGroups != null)
			{
				for (int i = 0; i < properties.PropertyGroups.Count; i++)
				{
					groupStates.Add(new GroupFilterState() { IsVisible = true });
					FilterGroup(i, filter);
				}
			}
		}
	}

	/// <summary>
	/// Returns the widest name rounded up to whole pixels, so every field in the group starts at
	/// the same x.
	/// </summary>
	protected static int MeasureNameWidth(Graphics g, PropertyGroup grp, Font f)
	{
		int LabelWidth = 0;
		foreach (var prop in grp.Properties)
		{
			var size = g.MeasureString(prop.Name, f);
			int ThisWidth = (int)Math.Ceiling(size.Width);
			if (ThisWidth > LabelWidth)
				LabelWidth = ThisWidth;
		}
		return LabelWidth;
	}

	/// <summary>
	/// Must run right after this group's state is appended, because entry flags are written through
	/// the last element of groupStates. A group whose name contains the filter shows all its
	/// entries; otherwise it is visible only if some entry matches.
	/// </summary>
	protected void FilterGroup(int groupIndex, string filter)
	{
		string nf = filter.ToLowerInvariant();
		PropertyGroup g = properties.PropertyGroups[groupIndex];
		if (g.Name.ToLowerInvariant().Contains(nf))
		{
			groupStates[groupIndex].IsVisible = true;
			if (g.Properties != null)
				foreach (var f in g.Properties)
					groupStates[groupStates.Count - 1].EntryMatches.Add(true);
		}
		else
		{
			bool groupHighlighted = false;

			for (int j = 0; j < g.Properties.Count; j++)
			{
				PropertyEntry e = g.Properties[j];
				groupStates[groupStates.Count - 1].EntryMatches.Add(MatchesFilter(e, nf));
				groupHighlighted |= groupStates[groupStates.Count - 1].EntryMatches[groupStates[groupStates.Count - 1].EntryMatches.Count - 1];
			}


			groupStates[groupIndex].IsVisible = groupHighlighted;
		}
	}

	protected bool MatchesFilter(PropertyEntry e, string filter)
	{
		// Case-insensitive substring search over the entry's searchable fields; the filter arrives
		// already lowercased.
		return !string.IsNullOrEmpty(e.GetSearchableFields().Find(l => l.ToLower().Contains(filter)));
	}

	/// <summary>
	/// A null or empty filter restores the full list. The layout is recomputed after filtering
	/// because ComputeLayout reads groupStates.
	/// </summary>
	public void Filter(string filter)
	{
		ApplyFilter(filter);
		int FullHeight = ComputeLayout();
		AutoScrollMinSize = new Size(0, FullHeight);
		Invalidate();
	}

	/// <summary>
	/// An unrecognized entry kind takes no height and contributes only spacing.
	/// </summary>
	protected int GetEntryHeight(PropertyEntry entry)
	{
		if (entry is PropertyEntry.String)
			return stringBox.Height;
		if (entry is PropertyEntry.Boolean)
			return booleanBox.Height;
		if (entry is PropertyEntry.Integral)
			return integerBox.Height;
		if (entry is PropertyEntry.Enumerated)
			return enumBox.Height;
		return 0;
	}

	void OnPaint(object sender, PaintEventArgs e)
	{
		// si and ei bound the visible rows in content coordinates. DisplayRectangle.Y is negative
		// when scrolled, so scrolling down by 100 gives si = 100.
		int si = -DisplayRectangle.Y + ClientRectangle.Y;
		int ei = si + ClientRectangle.Height;
		foreach(var r in layouts)
		{
			if (r.Top + r.Height < si)
				continue;
			// Regions are stored in increasing Top order, so the first region below the view ends
			// painting.
			if (r.Top > ei)
				return;

			int i = r.Index;
			var group = properties.PropertyGroups[i];
			// While a group is hovered with no entry selected, every template is enabled for that
			// group only, so the whole group draws in enabled colors.
			if(i == selectedGroup && selectedEntry < 0)
				groupHeader.Enabled = enumBox.Enabled = nameLabel.Enabled = integerBox.Enabled = stringBox.Enabled = booleanBox.Enabled = true;

			DrawGroup(e.Graphics, group, r, Padding.Left, DisplayRectangle.Width, si, ei);

			if (i == selectedGroup && selectedEntry < 0)
				groupHeader.Enabled = enumBox.Enabled = nameLabel.Enabled = integerBox.Enabled = stringBox.Enabled = booleanBox.Enabled = false;
		}
	}

	/// <summary>
	/// Renders the header at the group's full size into an off-screen bitmap and overlays only the
	/// entries that intersect the visible range. The bitmap is then painted at the group's scrolled
	/// position.
	/// </summary>
	protected void DrawGroup(Graphics g, PropertyGroup grp, LayoutRegion r, int left, int width, int rangeStart, int rangeEnd)
	{
		Bitmap bmp = null;
		try
		{
			bmp = new Bitmap(width, r.Height);
			groupHeader.Size = bmp.Size;
			groupHeader.Text = grp.Name;
			groupHeader.DrawToBitmap(bmp, new Rectangle(new Point(), bmp.Size));

			int labelWidth = MeasureNameWidth(g, grp, Font);

			// The label column sits to the left of this x; DrawEntry places each label there.
			int fieldAreaLeft = ContentPadding.Left + labelWidth + ItemSpacing;

			for (int j = 0; j < r.Children.Count; j++)
			{
				if (r.Top + r.Children[j].Top + r.Children[j].Height < rangeStart)
					continue;
				if (r.Top + r.Children[j].Top > rangeEnd)
					break;

				// The field width is whatever remains after the side paddings, the label column
				// and one spacing.
				DrawEntry(bmp, grp.Properties[r.Children[j].Index], r.Children[j], fieldAreaLeft, labelWidth, width - ContentPadding.Left - ContentPadding.Right - labelWidth - ItemSpacing, r.Index == selectedGroup && r.Children[j].Index == selectedEntry);
			}
			// Adding DisplayRectangle.Y shifts the content position by the current scroll offset.
			g.DrawImage(bmp, new Point(left, r.Top - Padding.Top + DisplayRectangle.Y - ClientRectangle.Y));
		}
		catch (Exception )
		{
		}
		finally
		{
			// Runs whether or not drawing succeeded.
			bmp?.Dispose();
		}
	}

	/// <summary>
	/// Loads the matching template with the entry's default value, then draws the name into the
	/// label column and the control into the field column of the group bitmap.
	/// </summary>
	protected void DrawEntry(Bitmap bmp, PropertyEntry entry, LayoutRegion r, int left, int labelWidth, int width, bool highlightControl)
	{
		Control Ctl = null;
		// A per-kind vertical offset that lines the label text up with the control beside it.
		int Padding = 3;

		if(entry is PropertyEntry.String)
		{
			stringBox.Text = ((PropertyEntry.String)(object)entry).DefaultValue;
			Ctl = stringBox;
		}
		else if(entry is PropertyEntry.Boolean)
		{
			Padding = 1;
			booleanBox.Checked = ((PropertyEntry.Boolean)(object)entry).DefaultValue;
			Ctl = booleanBox;
		}
		else if(entry is PropertyEntry.Integral)
		{
			Padding = 2;
			var integral = entry as PropertyEntry.Integral;
			// Value is assigned last so it is checked against this entry's own range.
			integerBox.Maximum = integral.MaxValue;
			integerBox.Minimum = integral.MinValue;
			// An increment of 0 is treated as 1.
			integerBox.Increment = (integral.Increment == 0) ? 1 : integral.Increment;
			integerBox.Value = integral.DefaultValue;
			Ctl = integerBox;
		}
		else if(entry is PropertyEntry.Enumerated)
		{
			var enm = entry as PropertyEntry.Enumerated;
			enumBox.DropDownStyle = enm.AllowFreeEntry ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
			Ctl = enumBox;
		}

		nameLabel.Text = entry.Name;
		if (highlightControl)
			nameLabel.Enabled = true;

		nameLabel.Width = labelWidth;
		nameLabel.DrawToBitmap(bmp, new Rectangle(new Point(left - labelWidth - ItemSpacing, r.Top + Padding), new Size(labelWidth, nameLabel.Height)));

		if (highlightControl)
			nameLabel.Enabled = false;

		if(Ctl != null)
		{
			Ctl.Width = width;
			if (highlightControl)
				Ctl.Enabled = true;
			Ctl.DrawToBitmap(bmp, new Rectangle(new Point(left, r.Top), new Size(width, Ctl.Height)));
			// The combo box holds no items, so the default suggestion's friendly name, or its
			// internal value when that is null, is painted over it in the color matching its
			// enabled state.
			if (Ctl is ComboBox)
			{
				PropertyEntry.Enumerated enm = entry as PropertyEntry.Enumerated;
				// A missing list or an out-of-range default index leaves the box blank.
				if (enm.SuggestionList != null && enm.DefaultEntryIndex >= 0 && enm.DefaultEntryIndex < enm.SuggestionList.Length)
				{
					string text = (enm.SuggestionList[enm.DefaultEntryIndex].UserFriendlyName ?? enm.SuggestionList[enm.DefaultEntryIndex].InternalValue);
					using (Graphics gr = Graphics.FromImage(bmp))
						gr.DrawString(text, Ctl.Font, Ctl.Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText, new Rectangle(new Point(left + 2, r.Top + (Ctl.Height - nameLabel.Height) / 2), Ctl.ClientRectangle.Size));
				}
			}
			if (highlightControl)
				Ctl.Enabled = false;
		}
	}

	/// <summary>
	/// A drag prepared on press starts at the first move; DoDragDrop returns once the drop
	/// completes, and the drag state is then cleared. Otherwise the move updates the selection
	/// under the pointer.
	/// </summary>
	private void OnMouseMove(object sender, MouseEventArgs e)
	{
		if(this.isDragging)
		{
			DoDragDrop(dragData, DragDropEffects.Copy);
			isDragging = false;
			dragData = null;
		}
		else
		{
			int oldIndex = selectedGroup, oldProperty = selectedEntry;
			SelectAt(e.Location);
			OnSelectionChanged(oldIndex, oldProperty, selectedGroup, selectedEntry);
		}
	}

	private void OnSizeChanged(object sender, EventArgs e)
	{
		this.Invalidate();
	}

	/// <summary>
	/// Repaints everything regardless of what changed.
	/// </summary>
	protected void OnSelectionChanged(int oldIndex, int oldProperty, int newIndex, int newProperty)
	{
		Invalidate();
	}

	/// <summary>
	/// Gives the group region and, for a non-negative propertyIndex, its entry region. Either is
	/// null when hidden by the filter or absent.
	/// </summary>
	protected KeyValuePair<LayoutRegion, LayoutRegion> FindLayout(int groupIndex, int propertyIndex)
	{
		if (layouts == null || layouts.Count == 0)
			return new KeyValuePair<LayoutRegion, LayoutRegion>(null, null);
		LayoutRegion GroupProperty = null;
		foreach (var r in layouts)
			if (r.Index == groupIndex)
			{
				GroupProperty = r;
				break;
			}

		LayoutRegion FieldProperty = null;
		if(propertyIndex >= 0 && GroupProperty != null && GroupProperty.Children != null)
		{
			foreach(var f in GroupProperty.Children)
				if (f.Index == propertyIndex)
				{
					FieldProperty = f;
					break;
				}
		}

		return new KeyValuePair<LayoutRegion, LayoutRegion>(GroupProperty, FieldProperty);
	}

	protected Point ToContentLocation(Point pt)
	{
		pt.X = -DisplayRectangle.X + pt.X;
		pt.Y = -DisplayRectangle.Y + pt.Y;
		return pt;
	}

	/// <summary>
	/// Captures the selection at press time; a drag is pending only if something is selected.
	/// </summary>
	private void OnMouseDown(object sender, MouseEventArgs e)
	{
		PrepareDragData(e.Location);
		isDragging = dragData != null;
	}

	private void OnMouseLeave(object sender, EventArgs e)
	{
		isDragging = false;
		dragData = null;
		int oldIndex = selectedGroup, oldProperty = selectedEntry;
		selectedGroup = selectedEntry = -1;
		OnSelectionChanged(oldIndex, oldProperty, selectedGroup, selectedEntry);
	}

	/// <summary>
	/// Copies the selected group, then adds either every entry that passes the current filter or
	/// only the selected entry.
	/// </summary>
	protected void PrepareDragData(Point from)
	{
		if (selectedGroup >= 0 && properties != null && properties.PropertyGroups.Count > selectedGroup)
		{
			PropertyGroup OriginalGroup = properties.PropertyGroups[selectedGroup];
			dragData = new PropertyGroup(OriginalGroup);
			if (selectedEntry < 0)
			{
				for (int i = 0; i < OriginalGroup.Properties.Count; i++)
					if (groupStates[selectedGroup].EntryMatches[i])
						dragData.Properties.Add(OriginalGroup.Properties[i]);
			}
			else
			{
				dragData.Properties.Add(OriginalGroup.Properties[selectedEntry]);
			}
		}
		else
			dragData = null;
	}

	/// <summary>
	/// Selects the first group whose bottom is at or below the pointer, then an entry whose bounds,
	/// widened by HighlightPadding, contain it. A point between entries selects only the group. For
	/// example, a group at Top 3 with an entry at Top 28 and height 20 matches y from 27 to 55.
	/// </summary>
	protected void SelectAt(Point from)
	{
		selectedGroup = -1;
		selectedEntry = -1;

		int y = from.Y - DisplayRectangle.Y;
		foreach (var r in layouts)
		{
			if (y <= r.Top + r.Height)
			{
				selectedGroup = r.Index;
				if (r.Children == null)
					break;

				foreach (LayoutRegion f in r.Children)
				{
					if (r.Top + f.Top - HighlightPadding.Top <= y && y <= r.Top + f.Top + f.Height + HighlightPadding.Bottom)
					{
						selectedEntry = f.Index;
						return;
					}
				}

				break;
			}
		}
	}

	/// <summary>
	/// Releasing the button cancels a drag that has not started.
	/// </summary>
	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		isDragging = false;
		dragData = null;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	/// <summary>
	/// AutoScroll lets the AutoScrollMinSize from the layout drive the scroll bars.
	/// </summary>
	private void InitializeComponent()
	{
		this.SuspendLayout();
		this.AutoScroll = true;
		this.Name = "DummyPropertyListEditor";
		this.Padding = new System.Windows.Forms.Padding(3);
		this.SizeChanged += new System.EventHandler(this.OnSizeChanged);
		this.Paint += new System.Windows.Forms.PaintEventHandler(this.OnPaint);
		this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDown);
		this.MouseLeave += new System.EventHandler(this.OnMouseLeave);
		this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.OnMouseMove);
		this.ResumeLayout(false);
	}
}
