/*
 * Draws a directory path as a row of measured text chunks and lets the user click a leading part
 * of it. Each measure pass splits the path into runs of separator and non-separator characters and
 * appends an optional suffix. Each path run gets the path prefix that ends with it as its click
 * target. If the total width exceeds MaxWidthFraction of the anchor control's actual width, middle
 * chunks are replaced with "...". Mouse moves pick the hovered chunk that has a target, and
 * rendering underlines it. A mouse down raises ChunkClicked with that prefix, and a size change of
 * the anchor triggers a new measure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Terminal
{
	public class ChunkClickedEventArgs : EventArgs
	{
		public string Path { get; }
		public ChunkClickedEventArgs(string path)
		{
			Path = path;
		}
	}

	public class CurrentDirectoryLabel : PortableSimpleControl
	{
		/// <summary>
		/// Rebuilt from scratch on every measure, and read by OnRender and the mouse handlers, so
		/// hit-testing always matches the last layout.
		/// </summary>
		private List<Chunk> _Chunks = new List<Chunk>();

		public class Chunk
		{
			public readonly FormattedText Text;
			/// <summary>
			/// Mutable because truncation removes middle chunks and shifts the later chunks left.
			/// </summary>
			public int X;
			public readonly int Width;
			public readonly Type ChunkType;
			/// <summary>
			/// Path prefix ending at this chunk. It stays null for separators, the suffix, the
			/// "..." chunk and the final path component, so those chunks are never clickable.
			/// </summary>
			public string Target { get; internal set; }

			public enum Type
			{
				Primary,
				Separator,
				Suffix
			}

			public Chunk(FormattedText text, int x, int width, Type type)
			{
				Text = text;
				X = x;
				Width = width;
				ChunkType = type;
			}

			public override string ToString()
			{
				return Text.Text;
			}
			public bool ContainsX(int x)
			{
				return x >= X && x < X + Width;
			}
		}

		public static readonly StyledProperty<string> DirectoryProperty =
			PortablePropertyFactory<string>.Register<CurrentDirectoryLabel>(nameof(Directory), null,
				PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);

		public string Directory
		{
			get => DirectoryProperty.GetValue(this);
			set => DirectoryProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<string> SuffixProperty =
			PortablePropertyFactory<string>.Register<CurrentDirectoryLabel>(nameof(Suffix), null,
				PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);

		public string Suffix
		{
			get => SuffixProperty.GetValue(this);
			set => SuffixProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<System.Windows.Controls.Control> MaxWidthAnchorProperty =
			PortablePropertyFactory<System.Windows.Controls.Control>.Register<CurrentDirectoryLabel>(nameof(MaxWidthAnchor), null,
				PortablePropertyFlags.AffectsMeasure);

		public System.Windows.Controls.Control MaxWidthAnchor
		{
			get => MaxWidthAnchorProperty.GetValue(this);
			set => MaxWidthAnchorProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<System.Windows.Media.Brush> ForegroundProperty =
			PortablePropertyFactory<Brush>.Register<CurrentDirectoryLabel>(nameof(Foreground), null,
				PortablePropertyFlags.None);

		public Brush Foreground
		{
			get => ForegroundProperty.GetValue(this);
			set => ForegroundProperty.SetValue(this, value);
		}

		/// <summary>
		/// With 0.5 and an anchor 800 px wide, a label wider than 400 px gets its middle
		/// abbreviated.
		/// </summary>
		public double MaxWidthFraction { get; set; } = 0.5;

		public CurrentDirectoryLabel()
		{
		}

		public event ArgsEventHandler<CurrentDirectoryLabel, ChunkClickedEventArgs> ChunkClicked;


		protected override Size MeasureOverride(Size availableSize)
		{
			_Chunks.Clear();
			string directory = Directory ?? "";
			int pos = 0, x = 0;
			var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
			double height = 0;


			// Each pass takes a maximal run of one kind. For "C:/a//b" this gives "C:", "/", "a",
			// "//" and "b", with targets "C:", "C:/a" and "C:/a//b".
			while (pos < directory.Length)
			{
				bool sep = IsSeparator(directory, pos);
				int nextPos = pos + 1;
				while (nextPos < directory.Length && IsSeparator(directory, nextPos) == sep) nextPos++;

				var ctf = new FormattedText(directory.Substring(pos, nextPos - pos), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Foreground);
				int required = (int)Math.Ceiling(ctf.Width);

				Chunk.Type type = sep ? Chunk.Type.Separator : Chunk.Type.Primary;
				string target = null;
				if (!sep)
					target = directory.Substring(0, nextPos);

				_Chunks.Add(new Chunk(ctf, x, required, type) { Target = target });
				x += required;
				pos = nextPos;
				height = Math.Max(height, ctf.Height);
			}

			if (!string.IsNullOrEmpty(Suffix))
			{
				var ctf = new FormattedText(Suffix, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Foreground);
				int required = (int)Math.Ceiling(ctf.Width);
				// FormattedText.Width excludes trailing whitespace, so half the font size is added
				// to keep a visible gap after a suffix ending in a space.
				if (Suffix.EndsWith(" "))
					required += (int)FontSize / 2;

				_Chunks.Add(new Chunk(ctf, x, required, Chunk.Type.Suffix));
				x += required;
				height = Math.Max(height, ctf.Height);
			}

			// Clears the target of the last path chunk that has one, so the final component cannot
			// be clicked. For "C:/a//b", only "C:" and "C:/a" stay clickable.
			foreach (var chunk in Enumerable.Reverse(_Chunks.ToArray()))
			{
				if (chunk.Target != null)
				{
					chunk.Target = null;
					break;
				}
			}

			// A missing anchor gives 0, which disables truncation entirely.
			double maxAllowedWidth = (MaxWidthAnchor?.ActualWidth ?? 0) * MaxWidthFraction;
			if (maxAllowedWidth > 0 && x > maxAllowedWidth)
				TruncateChunks(maxAllowedWidth, ref x);

			return new Size(x, height);
		}

		private void TruncateChunks(double xLimit, ref int x)
		{
			if (_Chunks.Count <= 2)
				return;

			// Start just after the first separator, so the first component and its separator are
			// always kept. If there is no separator, the index ends at Count and the check below
			// returns.
			int idxPrimaryStart = 0;
			while(idxPrimaryStart < _Chunks.Count && _Chunks[idxPrimaryStart].ChunkType != Chunk.Type.Separator)
				idxPrimaryStart++;
			if(idxPrimaryStart < _Chunks.Count)
				idxPrimaryStart++;  //Skip the separator

			// End at the last separator, which is kept together with everything after it.
			int idxPrimaryEnd = _Chunks.Count - 1;
			while (idxPrimaryEnd >= 0 && _Chunks[idxPrimaryEnd].ChunkType != Chunk.Type.Separator)
				idxPrimaryEnd--;
			if (idxPrimaryStart >= idxPrimaryEnd)
				return;  //Already truncated

			// Head, tail and dots must fit within the limit. If they do not, the label is left at
			// its full width.
			double remainingWidth = 0;
			for (int i = 0; i < idxPrimaryStart; i++)
				remainingWidth += _Chunks[i].Width;
			for (int i = idxPrimaryEnd; i < _Chunks.Count; i++)
				remainingWidth += _Chunks[i].Width;

			Typeface typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
			FormattedText dots = new FormattedText("...", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, Foreground);
			int dotsWidth = (int)Math.Ceiling(dots.Width);
			remainingWidth += dotsWidth;
			if(remainingWidth > xLimit)
				return;  //We cannot abbreviate without going too deep for checkpoint folders, e.g. C:/VisualGDB/EmbeddedBSPs/<hash>
			
			double variableWidthLeft = xLimit - remainingWidth;

			// Each pass first tries to keep one more component from the head. Only when that does
			// not fit does it try to keep one from the tail. The loop stops when neither fits or
			// the middle range is empty.
			while (idxPrimaryEnd > idxPrimaryStart)
			{
				if (!ScanForwardsUntilSeparator(ref idxPrimaryStart, idxPrimaryEnd, ref variableWidthLeft))
				{
					if (!ScanBackwardsUntilSeparator(ref idxPrimaryEnd, idxPrimaryStart, ref variableWidthLeft))
						break;
				}
			}

			Chunk dotsChunk = new Chunk(dots, 0, dotsWidth, Chunk.Type.Primary);
			// Removes the chunks in the range [start, end), leaving the separator at end directly
			// after the dots.
			_Chunks.RemoveRange(idxPrimaryStart, idxPrimaryEnd - idxPrimaryStart);
			_Chunks.Insert(idxPrimaryStart, dotsChunk);
			// Positions are recomputed left to right, and the new total width is returned through
			// x.
			x = 0;
			for(int i = 0; i < _Chunks.Count; i++)
			{
				_Chunks[i].X = x;
				x += _Chunks[i].Width;
			}
		}

		/// <summary>
		/// Walks left from the chunk before idxSeparator, adding up widths. It stops at the first
		/// separator whose accumulated width (the component plus that separator) fits the budget,
		/// moves the index there and charges the budget.
		/// </summary>
		private bool ScanBackwardsUntilSeparator(ref int idxSeparator, int limit, ref double remainingWidth)
		{
			double newWidth = 0;
			for(int i = idxSeparator - 1; i > limit; i--)
			{
				newWidth += _Chunks[i].Width;
				if(_Chunks[i].ChunkType == Chunk.Type.Separator && newWidth < remainingWidth)
				{
					remainingWidth -= newWidth;
					idxSeparator = i;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Starting at the first middle component, it adds the widths of the chunks before each
		/// index. With "a", "/", "b", "/", reaching the second "/" charges width(a)+width(/) and
		/// moves the start to "b", so "a/" stays visible. The separator right after the start is
		/// skipped.
		/// </summary>
		private bool ScanForwardsUntilSeparator(ref int idxSeparator, int limit, ref double remainingWidth)
		{
			double newWidth = 0;

			for (int i = idxSeparator + 1; i < limit; i++)
			{
				if (_Chunks[i].ChunkType == Chunk.Type.Separator && i != idxSeparator + 1 && newWidth < remainingWidth)
				{
					remainingWidth -= newWidth;
					idxSeparator = i - 1;
					return true;
				}
				newWidth += _Chunks[i - 1].Width;
			}
			return false;
		}

		private static bool IsSeparator(string directory, int index) => directory[index] == '/' || directory[index] == '\\';

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			// A transparent fill over the whole bounds makes the area between glyphs hit-testable,
			// so mouse moves over gaps still arrive.
			drawingContext.DrawRectangle(Brushes.Transparent, null, new System.Windows.Rect(new Point(0, 0), Bounds.Size));
			foreach (var chunk in _Chunks)
			{
				if (chunk == _MatchingChunk)
				{
					// The underline sits at the bottom edge on a half pixel, so a 1-pixel pen
					// covers exactly one pixel row.
					double y = (int)Bounds.Height + 0.5;
					drawingContext.DrawLine(new Pen(Foreground, 1), new Point(chunk.X, y), new Point(chunk.X + chunk.Width, y));
				}
				drawingContext.DrawText(chunk.Text, new Point(chunk.X, 0));
			}
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			// Raised only while a clickable chunk is hovered, carrying its path prefix.
			if (_MatchingChunk != null)
				ChunkClicked?.Invoke(this, new ChunkClickedEventArgs(_MatchingChunk.Target));
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			return base.ArrangeOverride(finalSize);
		}

		protected override void OnPropertyChanged(PortablePropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Truncation depends on the anchor's actual width. Moving the SizeChanged subscription
			// to the new anchor keeps the measure current when that width changes.
			if (e.MatchesProperty(MaxWidthAnchorProperty))
			{
				if (e.OldValue is System.Windows.Controls.Control oldCtl)
					oldCtl.SizeChanged -= Ctl_SizeChanged;
				if (e.NewValue is System.Windows.Controls.Control newCtl)
					newCtl.SizeChanged += Ctl_SizeChanged;
			}
		}

		private void Ctl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			InvalidateMeasure();
		}

		/// <summary>
		/// The hovered chunk, if it has a target. It is set by OnMouseMove, cleared by
		/// OnMouseLeave, and read by rendering and clicks.
		/// </summary>
		Chunk _MatchingChunk = null;

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			int x = (int)e.GetPosition(this).X;
			if (_Chunks != null)
			{
				// Chunks do not overlap, so at most one contains x. A chunk without a target
				// counts as no match.
				Chunk matching = _Chunks.FirstOrDefault(c => c.ContainsX(x));
				if(matching?.Target == null)
					matching = null;
				// Redraws and changes the cursor only when the hovered chunk actually changes.
				if (_MatchingChunk != matching)
				{
					_MatchingChunk = matching;
					InvalidateVisual();
					Cursor = _MatchingChunk != null ? Cursors.Hand : null;
				}
			}
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			if (_MatchingChunk != null)
			{
				_MatchingChunk = null;
				InvalidateVisual();
				Cursor = _MatchingChunk != null ? Cursors.Hand : null;
			}
		}
	}
}
