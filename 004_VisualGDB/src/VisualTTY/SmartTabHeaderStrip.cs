/*
 * Draws a strip of rounded tab headers along one edge of a content area and turns mouse input into
 * scrolling and tab-click events. Each header's text and optional icon are measured into a wrapper
 * that stores its start, length and visibility along the strip. OnPaint and the mouse handlers
 * then read those positions. Any change to the header list, a header's text, the orientation or
 * the control's size re-runs that layout. When the headers do not fit, arrow buttons appear at
 * both ends and the strip scrolls one header per click. A click on a header raises TabClicked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;

namespace VisualTTY
{
	public class SmartTabHeaderStrip : UserControl
	{
		public Color SelectedTabTopColor = Color.FromArgb (255, 255, 255);
		public Color SelectedTabBottomColor = Color.FromArgb (170, 170, 170);
		public Color BrightFrameColor = Color.FromArgb (145, 145, 145);
		public Color DarkFrameColor = Color.FromArgb (230, 230, 230);
		public Color InactiveTabTopColor = Color.FromArgb (126, 126, 126);
		public Color InactiveTabBottomColor = Color.FromArgb (230, 230, 230);
		/// <summary>
		/// The blue parts pass through Math.Min, so the highlighted gradient runs from blue 166 at
		/// the top to blue 255 at the bottom, because 270 is clamped to 255.
		/// </summary>
		public Color HighlightedTabTopColor = Color.FromArgb (116, 116, Math.Min (255, 166));
		public Color HighlightedTabBottomColor = Color.FromArgb (220, 220, Math.Min (255, 270));
		/// <summary>
		/// The edge of the content that the strip is attached to. Top and Bottom lay tabs out along
		/// the width; Left and Right lay them out along the height with rotated text.
		/// </summary>
		ManagedLibSSH2.Settings.HeaderOrientation _Orientation = ManagedLibSSH2.Settings.HeaderOrientation.Bottom;

		/// <summary>
		/// Index of the first header that layout may place. Headers before it are hidden, and the
		/// scroll buttons move it by one.
		/// </summary>
		int _FirstVisibleHeader = 0;
		int _ActiveHeader = 0;
		/// <summary>
		/// Index of the header under the mouse, or -1 when there is none. OnMouseClick reports this
		/// index as the clicked tab.
		/// </summary>
		int _HighlightedTab = -1;
		const int RoundingRadius = 5;
		const int InnerPadding = 5;
		const int ContentBorderSize = 3;
		const int SpacingBetweenTabs = 3;
		const int SpacingBetweenTextAndIcon = 3;
		/// <summary>
		/// Used only as the bounding-box size of the corner arcs in CreateHeaderPath. At 10 it is
		/// twice RoundingRadius, so each arc has radius 5 and meets the straight edges that stop 5
		/// pixels short of each corner.
		/// </summary>
		const int BlueShift = 10;
		StringFormat _TextFormat;
		/// <summary>
		/// Set by RecalculatePositions only when the headers overflow. While set, layout reserves
		/// half the strip's thickness at each end for the arrows.
		/// </summary>
		bool _ShowScrollButtons = false;
		bool _ShowExtraOuterLine = false;
		/// <summary>
		/// Scroll direction under the mouse: -1 over the leading arrow, 1 over the trailing arrow,
		/// 0 elsewhere. OnMouseMove sets it and OnMouseClick applies it.
		/// </summary>
		int _ScrollDelta = 0;
		List<TabHeaderWrapper> _Headers = new List<TabHeaderWrapper> ();

		/// <summary>
		/// Caller-facing description of one tab. The strip subscribes to TextChanged, so a text
		/// edit re-runs layout. Assigning Icon raises no event, so a new icon is measured only at
		/// the next recalculation.
		/// </summary>
		public class TabHeader {
			string _Text;

			public string Text {
				get { return _Text; }
				// The event fires on every assignment, even when the text is unchanged.
				set {
					_Text = value;
					if (TextChanged != null)
						TextChanged (this, System.EventArgs.Empty);
				}
			}

			public event System.EventHandler TextChanged;
			public Image Icon;


		}

		/// <summary>
		/// Per-header layout result filled in by DoRecalculatePositions. Start and Size are the
		/// offset and length along the strip axis, and TextDelta is the room kept for the icon
		/// before the text. Start, Size and TextDelta are only meaningful while Visible is true.
		/// </summary>
		class TabHeaderWrapper {
			public TabHeader Header;
			public int Start;
			public int TextDelta;
			public int Size;
			public bool Visible;
		}

		public delegate void TabClickHandler (SmartTabHeaderStrip sender, int index, TabHeader header, MouseButtons button);

		public SmartTabHeaderStrip ()
		{
			InitializeComponent ();
			// Painting everything in WM_PAINT with double buffering lets OnPaint clear and redraw
			// the whole strip without flicker.
			this.SetStyle (ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			// Text is centered both ways inside whatever rectangle DrawHeaderContents passes.
			_TextFormat = (StringFormat)StringFormat.GenericTypographic.Clone ();
			_TextFormat.LineAlignment = StringAlignment.Center;
			_TextFormat.Alignment = StringAlignment.Center;
		}

		public ManagedLibSSH2.Settings.HeaderOrientation Orientation {
			get {
				return _Orientation;
			}
			set {
				_Orientation = value;
				RecalculatePositions ();
				this.Invalidate ();
			}
		}

		/// <summary>
		/// Runs a first pass with no scrolling and no arrow space. If everything fits, the arrows
		/// stay hidden and the scroll offset resets to 0. Otherwise the previous first-visible
		/// index is restored and a second pass runs with arrow space reserved.
		/// </summary>
		void RecalculatePositions ()
		{
			int firstVisible = _FirstVisibleHeader;
			_FirstVisibleHeader = 0;
			_ShowScrollButtons = false;
			bool dummy;
			DoRecalculatePositions (out dummy);
			if (dummy) {
				// The clamp keeps the scroll offset valid after headers were removed. The -1 check
				// covers a count of zero.
				_FirstVisibleHeader = Math.Min (firstVisible, _Headers.Count - 1);
				_ShowScrollButtons = true;
				if (_FirstVisibleHeader == -1)
					_FirstVisibleHeader = 0;
				DoRecalculatePositions (out dummy);
			}
			this.Invalidate ();
		}

		/// <summary>
		/// Lays the headers end to end along the strip axis. Each header is text width plus
		/// optional icon space plus 2 × InnerPadding, and a SpacingBetweenTabs gap follows each
		/// one. Example: 40 px of text with a 16 px wide icon gives TextDelta 3+16=19 and Size
		/// 40+19+10=69, so the next header starts 72 pixels later.
		/// </summary>
		void DoRecalculatePositions (out bool clipped)
		{
			int runningTotal = 0;

			int availableSize;
			bool vertical;

			switch (_Orientation) {
			case ManagedLibSSH2.Settings.HeaderOrientation.Bottom:
			case ManagedLibSSH2.Settings.HeaderOrientation.Top:
				availableSize = Width;

				// The strip's thickness is taken out of the available length, and the first header
				// starts half a thickness in, leaving room for the leading arrow. With the default
				// 491×23 size that is 468 available and a start at 11.
				if (_ShowScrollButtons) {
					availableSize -= Height;
					runningTotal += Height / 2;
				}
				vertical = false;
				break;
			default:
				availableSize = Height;
				if (_ShowScrollButtons) {
					availableSize -= Width;
					runningTotal += Width / 2;
				}
				vertical = true;
				break;
			}

			clipped = false;
			
			// Reading Handle creates the window handle if it does not exist yet, so this pass can
			// measure text before the control is shown.
			using (Graphics gr = Graphics.FromHwnd (Handle)) {
				bool stopSearching = false;
				for (int i = 0; i < _Headers.Count; i++) {
					// Once one header overflows, every later header is hidden too, even a shorter
					// one that would still fit.
					if (i < _FirstVisibleHeader || stopSearching) {
						_Headers [i].Visible = false;
						continue;
					}

					SizeF hsize = gr.MeasureString (_Headers [i].Header.Text, Font);
					int hw = (int)Math.Ceiling (hsize.Width);
					int textDelta = 0;
					if (_Headers [i].Header.Icon != null) {
						textDelta = ContentBorderSize;
						// For Left and Right strips the text is drawn rotated, so the icon's
						// height is the length it takes along the strip.
						textDelta += vertical ? _Headers [i].Header.Icon.Height : _Headers [i].Header.Icon.Width;
						hw += textDelta;
					}

					hw += 2 * InnerPadding;
					// clipped reports the overflow to RecalculatePositions, which then turns the
					// scroll buttons on.
					if (runningTotal + hw > availableSize) {
						stopSearching = true;
						_Headers [i].Visible = false;
						clipped = true;
						continue;
					}

					_Headers [i].Start = runningTotal;
					_Headers [i].TextDelta = textDelta;
					_Headers [i].Size = hw;
					_Headers [i].Visible = true;
					runningTotal += hw + SpacingBetweenTabs;
				}
			}
		}

		/// <summary>
		/// Subscribes to the header's TextChanged so that later text edits re-run layout.
		/// </summary>
		public void AddTab (TabHeader header)
		{
			TabHeaderWrapper wrapper = new TabHeaderWrapper { Header = header };
			header.TextChanged += header_TextChanged;
			_Headers.Add (wrapper);
			RecalculatePositions ();
		}

		/// <summary>
		/// Unsubscribes before removing so the strip no longer reacts to that header. ActiveHeader
		/// is not adjusted here.
		/// </summary>
		public void RemoveTab (int index)
		{
			_Headers [index].Header.TextChanged -= header_TextChanged;
			_Headers.RemoveAt (index);
			RecalculatePositions ();
		}

		void header_TextChanged (object sender, System.EventArgs e)
		{
			RecalculatePositions ();
		}

		/// <summary>
		/// Detaches from every old header before clearing, then rebuilds the list. The selection
		/// goes through the ActiveHeader setter, which clamps it: selecting 7 among 3 headers gives
		/// 2, and an empty list gives -1.
		/// </summary>
		public void ReplaceTabList (IEnumerable<TabHeader> headers, int selectedHeader)
		{
			foreach (TabHeaderWrapper w in _Headers)
				w.Header.TextChanged -= header_TextChanged;

			_Headers.Clear ();

			foreach (TabHeader h in headers) {
				TabHeaderWrapper wrapper = new TabHeaderWrapper { Header = h };
				h.TextChanged += header_TextChanged;
				_Headers.Add (wrapper);
			}
			RecalculatePositions ();
			ActiveHeader = selectedHeader;
		}

		/// <summary>
		/// Builds a rounded tab outline that is open on the side facing the content; FillPath
		/// closes it with a straight edge. Inflation moves every side except that one, so fills at
		/// 0, -1 and -2 nest as a 1-pixel outer frame, a 1-pixel inner frame and the body.
		/// </summary>
		GraphicsPath CreateHeaderPath (Rectangle hdrRect, int inflation)
		{
			GraphicsPath path = new GraphicsPath ();
			int top = hdrRect.Top, left = hdrRect.Left, right = hdrRect.Right, bottom = hdrRect.Bottom;

			if (inflation != 0) {
				if (_Orientation != ManagedLibSSH2.Settings.HeaderOrientation.Bottom)
					top -= inflation;
				if (_Orientation != ManagedLibSSH2.Settings.HeaderOrientation.Right)
					left -= inflation;
				if (_Orientation != ManagedLibSSH2.Settings.HeaderOrientation.Left)
					right += inflation;
				if (_Orientation != ManagedLibSSH2.Settings.HeaderOrientation.Top)
					bottom += inflation;
			}

			switch (_Orientation) {
			case ManagedLibSSH2.Settings.HeaderOrientation.Bottom:
				// For Bottom the outline runs down the left side, around the two lower corners and
				// back up the right side, leaving the top open toward the content.
				path.AddLine (left, top, left, bottom - RoundingRadius);
				path.AddArc (left, bottom - BlueShift, BlueShift, BlueShift, 180, -90);
				path.AddLine (left + RoundingRadius, bottom, right - RoundingRadius, bottom);
				path.AddArc (right - BlueShift, bottom - BlueShift, BlueShift, BlueShift, 90, -90);
				path.AddLine (right, bottom - RoundingRadius, right, top);
				break;
			case ManagedLibSSH2.Settings.HeaderOrientation.Top:
				path.AddLine (left, bottom, left, top + RoundingRadius);
				path.AddArc (left, top, BlueShift, BlueShift, 180, 90);
				path.AddLine (left + RoundingRadius, top, right - RoundingRadius, top);
				path.AddArc (right - BlueShift, top, BlueShift, BlueShift, 270, 90);
				path.AddLine (right, top + RoundingRadius, right, bottom);
				break;
			case ManagedLibSSH2.Settings.HeaderOrientation.Left:
				path.AddLine (right, top, left + RoundingRadius, top);
				path.AddArc (left, top, BlueShift, BlueShift, 270, -90);
				path.AddLine (left, top + RoundingRadius, left, bottom - RoundingRadius);
				path.AddArc (left, bottom - BlueShift, BlueShift, BlueShift, 180, -90);
				path.AddLine (left + RoundingRadius, bottom, right, bottom);
				break;
			case ManagedLibSSH2.Settings.HeaderOrientation.Right:
				path.AddLine (left, top, right - RoundingRadius, top);
				path.AddArc (right - BlueShift, top, BlueShift, BlueShift, 270, 90);
				path.AddLine (right, top + RoundingRadius, right, bottom - RoundingRadius);
				path.AddArc (right - BlueShift, bottom - BlueShift, BlueShift, BlueShift, 0, 90);
				path.AddLine (right - RoundingRadius, bottom, left, bottom);
				break;
			}


			return path;
		}

		/// <summary>
		/// Paints the background, the arrows and the inactive tabs first, then the active tab, the
		/// content border line and the border strip. The active tab is drawn last so it overlaps
		/// its neighbours.
		/// </summary>
		protected override void OnPaint (PaintEventArgs e)
		{
			base.OnPaint (e);
			using (SolidBrush s = new SolidBrush (this.BackColor)) {
				e.Graphics.FillRectangle (s, ClientRectangle);
			}

			int totalFrameSize = 2;

			// Here the flag is true for Top and Bottom, the reverse of the flag in
			// DoRecalculatePositions. It chooses left and right arrows and a top-to-bottom
			// gradient.
			bool vertical = false;
			switch (_Orientation) {
			case ManagedLibSSH2.Settings.HeaderOrientation.Top:
			case ManagedLibSSH2.Settings.HeaderOrientation.Bottom:
				vertical = true;
				break;
			}
			
			if (_ShowScrollButtons) {
				if (vertical) {
					// Left arrow
					Point[] arr = new Point[] { new Point (5, Height / 2), new Point (Height / 2 - 5, Height / 3), new Point (Height / 2 - 5, Height * 2 / 3) };
					// The triangle fills the leading Height/2 pixels that layout reserved, inset 5
					// pixels from the edge.
					e.Graphics.FillPolygon (Brushes.Black, arr);

					// Right arrow
					arr = new Point[] { new Point (Width - 5, Height / 2), new Point (Width - Height / 2 + 5, Height / 3), new Point (Width - Height / 2 + 5, Height * 2 / 3) };
					e.Graphics.FillPolygon (Brushes.Black, arr);
				} else {
					// Up arrow
					Point[] arr = new Point[] { new Point (Width / 2, 5), new Point (Width / 3, Width / 2 - 5), new Point (Width * 2 / 3, Width / 2 - 5) };
					e.Graphics.FillPolygon (Brushes.Black, arr);

					// Down arrow
					arr = new Point[] { new Point (Width / 2, Height - 5), new Point (Width / 3, Height - Width / 2 + 5), new Point (Width * 2 / 3, Height - Width / 2 + 5) };
					e.Graphics.FillPolygon (Brushes.Black, arr);
				}
			}

			using (SolidBrush brText = new SolidBrush (ForeColor)) {
				for (int i = 0; i < _Headers.Count; i++) {
					if (!_Headers[i].Visible || i == _ActiveHeader)
						continue;

					// Inactive tabs get the 2-pixel extra offset from MakeTabHeaderRect, so they
					// sit shorter than the active tab on the side away from the content.
					Rectangle hdrRect = MakeTabHeaderRect (i, totalFrameSize, false);

					using (SolidBrush inactiveFrameBrush = new SolidBrush(DarkFrameColor))
					using (GraphicsPath pHdr = CreateHeaderPath(hdrRect, 0))
						e.Graphics.FillPath(inactiveFrameBrush, pHdr);

					using (SolidBrush brightframebrush = new SolidBrush(BrightFrameColor))
					using (GraphicsPath pInnerHdr = CreateHeaderPath(hdrRect, -1))
							e.Graphics.FillPath (brightframebrush, pInnerHdr);
					
					Color colorStart, colorEnd;
					if (i == _HighlightedTab) {
						colorStart = HighlightedTabTopColor;
						colorEnd = HighlightedTabBottomColor;
					} else {
						colorStart = InactiveTabTopColor;
						colorEnd = InactiveTabBottomColor;
					}
						

					// The gradient spans the whole client area rather than the tab, so every tab
					// shows the same part of the color ramp wherever it sits.
					using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, colorStart, colorEnd, vertical? LinearGradientMode.Vertical : LinearGradientMode.Horizontal))
					using (GraphicsPath pInnerHdr = CreateHeaderPath(hdrRect, -2))
						e.Graphics.FillPath(brush, pInnerHdr);

					DrawHeaderContents (e, brText, i, hdrRect);
				}

				// A negative or out-of-range index, such as -1 after an empty list, skips the
				// active tab, the border line and the border strip.
				if (_ActiveHeader >= 0 && _ActiveHeader < _Headers.Count) {

					Rectangle hdrRect = MakeTabHeaderRect (_ActiveHeader, totalFrameSize, true);

					if (_ShowExtraOuterLine) {
						using (Pen p = new Pen (DarkFrameColor)) {
						switch (Orientation) {
							case ManagedLibSSH2.Settings.HeaderOrientation.Top:
								e.Graphics.DrawLine (p, 0, Height - ContentBorderSize - 2, Width, Height - ContentBorderSize - 2);
								break;
							case ManagedLibSSH2.Settings.HeaderOrientation.Bottom:
								e.Graphics.DrawLine (p, 0, ContentBorderSize + 1, Width, ContentBorderSize + 1);
								break;
							case ManagedLibSSH2.Settings.HeaderOrientation.Left:
								e.Graphics.DrawLine (p, Width - ContentBorderSize - 2, 0, Width - ContentBorderSize - 2, Height);
								break;
							case ManagedLibSSH2.Settings.HeaderOrientation.Right:
								e.Graphics.DrawLine (p, ContentBorderSize + 1, 0, ContentBorderSize + 1, Height);
								break;
							}
						}
					}

					// Draw header frame
                    if (_Headers[_ActiveHeader].Visible)
                        using (SolidBrush pen = new SolidBrush(DarkFrameColor))
                        using (GraphicsPath path = CreateHeaderPath(hdrRect, 0))
                            e.Graphics.FillPath(pen, path);

                    // This line is drawn after the active tab's outer frame but before its inner
                    // fills. The gradient then covers it across the tab's width, so the active tab
                    // looks open into the border strip.
                    using (Pen p = new Pen(BrightFrameColor)) {
						switch (Orientation) {
						case ManagedLibSSH2.Settings.HeaderOrientation.Top:
							e.Graphics.DrawLine(p, 0, Height - ContentBorderSize - 1, Width, Height - ContentBorderSize - 1);
							break;
						case ManagedLibSSH2.Settings.HeaderOrientation.Bottom:
							e.Graphics.DrawLine(p, 0, ContentBorderSize, Width, ContentBorderSize);
							break;
						case ManagedLibSSH2.Settings.HeaderOrientation.Left:
							e.Graphics.DrawLine(p, Width - ContentBorderSize - 1, 0, Width - ContentBorderSize - 1, Height);
							break;
						case ManagedLibSSH2.Settings.HeaderOrientation.Right:
							e.Graphics.DrawLine(p, ContentBorderSize, 0, ContentBorderSize, Height);
							break;
                        }
                    }


                    if (_Headers[_ActiveHeader].Visible)
                        using (SolidBrush frameshade = new SolidBrush(BrightFrameColor))
                        using (GraphicsPath pHdr = CreateHeaderPath(hdrRect, -1))
                            e.Graphics.FillPath(frameshade, pHdr);


					// The border strip and the active tab body share one brush, so they form a
					// single continuous surface.
					using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, SelectedTabTopColor, SelectedTabBottomColor, vertical? LinearGradientMode.Vertical : LinearGradientMode.Horizontal)) {
						switch (Orientation) {
						case ManagedLibSSH2.Settings.HeaderOrientation.Top:
							e.Graphics.FillRectangle(brush, 0, Height - ContentBorderSize, Width, ContentBorderSize);
							break;
						case ManagedLibSSH2.Settings.HeaderOrientation.Bottom:
							e.Graphics.FillRectangle(brush, 0, 0, Width, ContentBorderSize);
							break;
						case ManagedLibSSH2.Settings.HeaderOrientation.Left:
							e.Graphics.FillRectangle(brush, Width - ContentBorderSize, 0, ContentBorderSize, Height);
							break;
						case ManagedLibSSH2.Settings.HeaderOrientation.Right:
							e.Graphics.FillRectangle(brush, 0, 0, ContentBorderSize, Height);
							break;
						}

                        // When the active tab has scrolled out of view, only the border line and
                        // strip are painted.
                        if (_Headers[_ActiveHeader].Visible)
                            using (GraphicsPath pInnerHdr = CreateHeaderPath(hdrRect, -2))
                                e.Graphics.FillPath(brush, pInnerHdr);

					}

					if (_Headers[_ActiveHeader].Visible)
						DrawHeaderContents (e, brText, _ActiveHeader, hdrRect);

				}
			}
		}

		/// <summary>
		/// For Left and Right strips the origin is moved to the tab and the axes are rotated. The
		/// text box's width is then the tab length minus TextDelta, and the icon is drawn in the
		/// TextDelta stretch before the text, rotated with it.
		/// </summary>
		void DrawHeaderContents (PaintEventArgs e, SolidBrush brText, int i, Rectangle hdrRect)
		{
			switch (_Orientation) {
			case ManagedLibSSH2.Settings.HeaderOrientation.Left:
				e.Graphics.TranslateTransform (hdrRect.Left, _Headers [i].Start + _Headers [i].Size - _Headers [i].TextDelta);
				e.Graphics.RotateTransform (270);
				e.Graphics.DrawString (_Headers [i].Header.Text, Font, brText, new Rectangle (0, 0, hdrRect.Height - _Headers [i].TextDelta, hdrRect.Width), _TextFormat);
				if (_Headers [i].Header.Icon != null)
					DrawImageCentered (e.Graphics, _Headers [i].Header.Icon, InnerPadding - _Headers [i].TextDelta, 0, _Headers [i].TextDelta, hdrRect.Width);

				// ResetTransform sets the identity transform, so the next tab's drawing starts
				// unrotated.
				e.Graphics.ResetTransform ();
				break;
			case ManagedLibSSH2.Settings.HeaderOrientation.Right:
				e.Graphics.TranslateTransform (hdrRect.Right, _Headers [i].Start + _Headers [i].TextDelta);
				e.Graphics.RotateTransform (90);
				e.Graphics.DrawString (_Headers [i].Header.Text, Font, brText, new Rectangle (0, 0, hdrRect.Height - _Headers [i].TextDelta, hdrRect.Width), _TextFormat);
				if (_Headers [i].Header.Icon != null)
					DrawImageCentered (e.Graphics, _Headers [i].Header.Icon, InnerPadding - _Headers [i].TextDelta, 0, _Headers [i].TextDelta, hdrRect.Width);

				e.Graphics.ResetTransform ();
				break;
			default:
				// For horizontal strips the text box starts TextDelta in from the left. The icon
				// is centered in its own width, starting InnerPadding from the tab's left edge.
				e.Graphics.DrawString (_Headers [i].Header.Text, Font, brText, new Rectangle (hdrRect.Left + _Headers [i].TextDelta, hdrRect.Top, hdrRect.Width - _Headers [i].TextDelta, hdrRect.Height), _TextFormat);
				if (_Headers [i].Header.Icon != null)
					DrawImageCentered (e.Graphics, _Headers [i].Header.Icon, hdrRect.Left + InnerPadding, hdrRect.Top, _Headers [i].Header.Icon.Width, hdrRect.Height);
				break;
			}
		}

		/// <summary>
		/// Integer division rounds the offsets down. For example, a 16-pixel image in a 19-pixel
		/// box is placed 1 pixel in.
		/// </summary>
		void DrawImageCentered (Graphics graphics, Image image, int x, int y, int w, int h)
		{
			graphics.DrawImage (image, x + (w - image.Width) / 2, y + (h - image.Height) / 2, image.Width, image.Height);
		}

		/// <summary>
		/// Gives the tab rectangle across the strip's thickness. Inactive tabs lose 2 pixels on the
		/// side away from the content. For Top, both kinds end at Height − ContentBorderSize, but
		/// the active tab starts at 2 instead of 4.
		/// </summary>
		Rectangle MakeTabHeaderRect (int i, int totalFrameSize, bool active)
		{
			int extraOffset = active ? 0 : 2;

			switch (_Orientation) {
			case ManagedLibSSH2.Settings.HeaderOrientation.Top:
				return new Rectangle (_Headers [i].Start, totalFrameSize + extraOffset, _Headers [i].Size, Height - ContentBorderSize - totalFrameSize - extraOffset);

			// Any orientation value not named here falls through to the Bottom layout.
			default:
			case ManagedLibSSH2.Settings.HeaderOrientation.Bottom:
				return new Rectangle (_Headers [i].Start, ContentBorderSize, _Headers [i].Size, Height - ContentBorderSize - totalFrameSize - extraOffset);

			case ManagedLibSSH2.Settings.HeaderOrientation.Left:
				return new Rectangle (totalFrameSize + extraOffset, _Headers [i].Start, Width - ContentBorderSize - totalFrameSize - extraOffset, _Headers [i].Size);

			case ManagedLibSSH2.Settings.HeaderOrientation.Right:
				return new Rectangle (ContentBorderSize, _Headers [i].Start, Width - ContentBorderSize - totalFrameSize - extraOffset, _Headers [i].Size);
			}
		}


		protected override void OnSizeChanged (System.EventArgs e)
		{
			base.OnSizeChanged (e);
			// Layout depends on the control's length and thickness, so a resize can show or hide
			// the arrows and change which tabs are visible.
			RecalculatePositions ();
			this.Invalidate ();
		}

		/// <summary>
		/// Hit-tests the mouse position along the strip axis against the visible headers, taking
		/// the first match with both ends inclusive. It also records whether the pointer is over an
		/// arrow zone.
		/// </summary>
		protected override void OnMouseMove (MouseEventArgs e)
		{
			base.OnMouseMove (e);

			int pos;

			switch (_Orientation) {
			case ManagedLibSSH2.Settings.HeaderOrientation.Bottom:
			case ManagedLibSSH2.Settings.HeaderOrientation.Top:
				pos = e.X;
				break;
			default:
				pos = e.Y;
				break;
			}

			int newHighlighted = -1;
			for (int i = 0; i < _Headers.Count; i++) {
				if (_Headers [i].Visible && pos >= _Headers [i].Start && pos <= _Headers [i].Start + _Headers [i].Size) {
					newHighlighted = i;
					break;
				}
			}

			if (_ShowScrollButtons) {
				switch (_Orientation) {
				case ManagedLibSSH2.Settings.HeaderOrientation.Bottom:
				case ManagedLibSSH2.Settings.HeaderOrientation.Top:
					// With the default 491×23 size, positions below 11 scroll back and positions
					// above 480 scroll forward.
					if (pos < Height / 2)
						_ScrollDelta = -1;
					else if (pos > (Width - Height / 2))
						_ScrollDelta = 1;
					else
						_ScrollDelta = 0;
					break;
				default:
					if (pos < Width / 2)
						_ScrollDelta = -1;
					else if (pos > (Height - Width / 2))
						_ScrollDelta = 1;
					else
						_ScrollDelta = 0;
					break;
				}
			} else
				_ScrollDelta = 0;

			// Repainting only when the highlighted tab changes avoids a redraw on every mouse
			// move.
			if (newHighlighted != _HighlightedTab) {
				_HighlightedTab = newHighlighted;
				Invalidate ();
			}
		}

		protected override void OnMouseLeave (System.EventArgs e)
		{
			base.OnMouseLeave (e);

			if (_HighlightedTab != -1) {
				_HighlightedTab = -1;
				Invalidate ();
			}
		}

		/// <summary>
		/// Raised for any mouse button on a highlighted tab. The strip does not change ActiveHeader
		/// itself, so subscribers decide whether to select the tab.
		/// </summary>
		public event TabClickHandler TabClicked;

		protected override void OnMouseClick (MouseEventArgs e)
		{
			base.OnMouseClick (e);

			// A click over an arrow is consumed by scrolling and raises no tab event. The
			// first-visible index stays within 0 to Count − 1.
			if (_ScrollDelta != 0) {
				int newVisible = _FirstVisibleHeader + _ScrollDelta;
				if (newVisible >= 0 && newVisible < _Headers.Count) {
					_FirstVisibleHeader = newVisible;
					RecalculatePositions ();
					Invalidate ();
					return;
				}
			}

			// The click relies on the index OnMouseMove stored, not on the click position.
			if (_HighlightedTab >= 0 && _HighlightedTab < _Headers.Count && TabClicked != null) {
				TabClicked.Invoke (this, _HighlightedTab, _Headers [_HighlightedTab].Header, e.Button);
			}
		}

		/// <summary>
		/// The setter clamps into 0 to Count − 1, giving -1 when there are no headers. It repaints
		/// but does not scroll the selected tab into view.
		/// </summary>
		public int ActiveHeader {
			get { return _ActiveHeader; }
			set {
				if (value < 0)
					value = 0;
				if (value >= _Headers.Count)
					value = _Headers.Count - 1;
				_ActiveHeader = value;
				Invalidate ();
			}
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if (disposing) {
				if (components != null) {
					components.Dispose ();
				}
			}
			base.Dispose (disposing);
		}

		#region Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent ()
		{
			this.SuspendLayout ();
			// 
			// SmartTabHeaderStrip
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "SmartTabHeaderControl";
			// Default size of a horizontal strip. Its 23-pixel height also sets the arrow zones at
			// 11 pixels from each end.
			this.Size = new System.Drawing.Size (491, 23);
			this.ResumeLayout (false);
		}
		#endregion

		#endregion

	}
}
