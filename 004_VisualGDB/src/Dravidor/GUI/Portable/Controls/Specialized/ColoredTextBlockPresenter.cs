/*
 * Draws one line of text made of colored runs. Each block in Blocks becomes a FormattedText laid
 * out left to right, with brushes chosen by the block's type index and font settings by its style
 * index. Brushes come from the Brushes or SimpleBrushes properties when set; otherwise they come
 * from the theming engine of the located PortableGUIService, keyed by the collection's enum type
 * and cached. MeasureOverride rebuilds the run list and returns its size, and OnRender reuses that
 * list, rebuilding first only when a property change has marked it stale. When there is no block
 * list, FallbackText is drawn as a single run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldeTia.Text;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;
using static Dravidor.GUI.Portable.Theming.ThemingEngine;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public class ColoredTextBlockPresenter : Control
	{
		public ColoredTextBlockPresenter()
		{
			Focusable = false;
		}

		public static readonly StyledProperty<ColoredTextBlockCollection> BlocksProperty = PortablePropertyFactory<ColoredTextBlockCollection>.Register<ColoredTextBlockPresenter>(nameof(Blocks), null, PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);
		public static readonly StyledProperty<ColoredTextBlockBrushes> BrushesProperty = PortablePropertyFactory<ColoredTextBlockBrushes>.Register<ColoredTextBlockPresenter>(nameof(Brushes), null, PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);
		public static readonly StyledProperty<IIndexedColorCollection> SimpleBrushesProperty = PortablePropertyFactory<IIndexedColorCollection>.Register<ColoredTextBlockPresenter>(nameof(SimpleBrushes), null, PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);
		public static readonly StyledProperty<ColoredTextBlockStyles> StylesProperty = PortablePropertyFactory<ColoredTextBlockStyles>.Register<ColoredTextBlockPresenter>(nameof(Styles), null, PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);
		public static readonly StyledProperty<TextDecorationCollection> TextDecorationsProperty = PortablePropertyFactory<TextDecorationCollection>.Register<ColoredTextBlockPresenter>(nameof(TextDecorations), null, PortablePropertyFlags.None);
		public static readonly StyledProperty<string> FallbackTextProperty = PortablePropertyFactory<string>.Register<ColoredTextBlockPresenter>(nameof(FallbackText), null, PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);
		public static readonly StyledProperty<bool> IsSelectedProperty = PortablePropertyFactory<bool>.Register<ColoredTextBlockPresenter>(nameof(IsSelected), false, PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);
		public static readonly StyledProperty<bool> IsStrikethroughProperty = PortablePropertyFactory<bool>.Register<ColoredTextBlockPresenter>(nameof(IsStrikethrough), false, PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);
		/// <summary>
		/// These are the runs from the last rebuild, in drawing order, shared by MeasureOverride
		/// and OnRender.
		/// </summary>
		readonly List<PlacedText> _Blocks = new List<PlacedText>();

		public static readonly StyledProperty<Brush> SelectionBackgroundProperty = PortablePropertyFactory<Brush>.Register<ColoredTextBlockPresenter>(nameof(SelectionBackground), null, PortablePropertyFlags.AffectsRender);
		public static readonly StyledProperty<Brush> SelectionForegroundProperty = PortablePropertyFactory<Brush>.Register<ColoredTextBlockPresenter>(nameof(SelectionForeground), null, PortablePropertyFlags.None);

		/// <summary>
		/// One laid-out run. Y is assigned only after every run is built, because centering needs
		/// the tallest height.
		/// </summary>
		class PlacedText
		{
			public readonly FormattedText Text;
			public readonly Brush Background;
			public double X;
			public double Y;
			public readonly double Transparency;

			public PlacedText(FormattedText text, Brush background, double x, double transparency = 0, string textHint = null)
			{
				Text = text;
				Background = background;
				this.X = x;
				this.Transparency = transparency;
			}
		}

		public ColoredTextBlockCollection Blocks
		{
			get => BlocksProperty.GetValue(this);
			set => BlocksProperty.SetValue(this, value);
		}

		public ColoredTextBlockBrushes Brushes
		{
			get => BrushesProperty.GetValue(this);
			set => BrushesProperty.SetValue(this, value);
		}
		public IIndexedColorCollection SimpleBrushes
		{
			get => SimpleBrushesProperty.GetValue(this);
			set => SimpleBrushesProperty.SetValue(this, value);
		}
		public ColoredTextBlockStyles Styles
		{
			get => StylesProperty.GetValue(this);
			set => StylesProperty.SetValue(this, value);
		}

		public TextDecorationCollection TextDecorations
		{
			get => TextDecorationsProperty.GetValue(this);
			set => TextDecorationsProperty.SetValue(this, value);
		}

		public string FallbackText
		{
			get => FallbackTextProperty.GetValue(this);
			set => FallbackTextProperty.SetValue(this, value);
		}

		public bool IsSelected
		{
			get => IsSelectedProperty.GetValue(this);
			set => IsSelectedProperty.SetValue(this, value);
		}

		public bool IsStrikethrough
		{
			get => IsStrikethroughProperty.GetValue(this);
			set => IsStrikethroughProperty.SetValue(this, value);
		}

		public Brush SelectionBackground
		{
			get => SelectionBackgroundProperty.GetValue(this);
			set => SelectionBackgroundProperty.SetValue(this, value);
		}

		public Brush SelectionForeground
		{
			get => SelectionForegroundProperty.GetValue(this);
			set => SelectionForegroundProperty.SetValue(this, value);
		}

		protected override Size MeasureOverride(Size constraint)
		{
			// When nothing can be built, meaning no blocks and no fallback text, the base
			// measurement is used.
			var size = RebuildBlocks();
			if (size == null)
				return base.MeasureOverride(constraint);
			else
				return size.Value;
		}

		/// <summary>
		/// Clearing the pending flag first lets a measure pass satisfy an earlier property change,
		/// so OnRender does not rebuild again.
		/// </summary>
		Size? RebuildBlocks()
		{
			_RebuildPending = false;
			_Blocks.Clear();

			var blocks = Blocks?.Blocks;
			var typeEnum = Blocks?.TypeEnum;
			var styleEnum = Blocks?.StyleEnum;

			if (blocks == null)
			{
				var fallback = FallbackText;
				if (fallback != null)
				{
					// Fallback text uses type and style index 0. Its size uses Width, which
					// excludes trailing whitespace, unlike block runs.
					var ph = CreatePlacedText(typeEnum, styleEnum, fallback, 0, 0, 0);
					_Blocks.Add(ph);
					return new Size(Math.Ceiling(ph.Text.Width), Math.Ceiling(ph.Text.Height));
				}
				return null;
			}
			double x = 0;
			double maxHeight = 0;

			foreach (var block in blocks)
			{
				// Null text becomes an empty string, so the run still gets a height.
				var placed = CreatePlacedText(typeEnum, styleEnum, block.Text ?? "", block.Type, block.Style, x);
				// Each next run starts at the cumulative ceiling width including trailing
				// whitespace. For example, "ab " measured 14.3 wide puts the next run at x = 15.
				x += Math.Ceiling(placed.Text.WidthIncludingTrailingWhitespace);
				_Blocks.Add(placed);
				maxHeight = Math.Max(maxHeight, Math.Ceiling(placed.Text.Height));
			}

			// Each run is centered vertically in the tallest rounded height. For example, heights
			// 13.2 and 16 give maxHeight 16, and the shorter run gets Y = round(1.4) = 1.
			foreach (var v in _Blocks)
				v.Y = Math.Round((maxHeight - v.Text.Height) / 2);

			return new Size(x, maxHeight);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			var height = ActualHeight;

			// A property change that did not go through a measure pass leaves the list stale, so
			// it is rebuilt here before drawing.
			if (_RebuildPending)
				RebuildBlocks();

			var bg = Background;
			if (bg != null)
				drawingContext.DrawRectangle(bg, null, new Rect(0, 0, this.GetActualWidth(), this.GetActualHeight()));

			// Any exception while drawing is swallowed, and the remaining runs of this frame are
			// not drawn.
			try
			{
				foreach (var block in _Blocks)
				{
					if (block.Background != null)
						drawingContext.DrawRectangle(block.Background, null, new Rect(block.X, block.Y, Math.Ceiling(block.Text.WidthIncludingTrailingWhitespace), height));

					// Transparency 0 draws fully opaque, while 0.25 draws at 75% opacity.
					using (drawingContext.PushOpacityPortable(1 - block.Transparency))
						drawingContext.DrawText(block.Text, new Point(block.X, block.Y));
				}
			}
			catch
			{
			}
		}

		bool _RebuildPending;

		/// <summary>
		/// Brushes, styles and selection state are copied into fields that CreatePlacedText reads.
		/// Brush, foreground and style changes also mark the run list stale and invalidate both
		/// layout and rendering.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (BrushesProperty.MatchesProperty(e.Property))
			{
				// Explicit brushes go into _FixedBrushes. When it is not valid, CreatePlacedText
				// falls back to the theme lookup.
				_FixedBrushes.Brushes = e.NewValue as ColoredTextBlockBrushes;
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if (SimpleBrushesProperty.MatchesProperty(e.Property))
			{
				_FixedBrushes.SimpleBrushes = e.NewValue as IIndexedColorCollection;
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if (e.Property == Control.ForegroundProperty)
			{
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if (StylesProperty.MatchesProperty(e.Property))
			{
				_ExplicitStyles = e.NewValue as ColoredTextBlockStyles;
				_RebuildPending = true;
				InvalidateVisual();
				InvalidateMeasure();
			}
			else if (IsSelectedProperty.MatchesProperty(e.Property))
			{
				// Only the field is updated. Selection colors are picked when runs are built, so
				// they apply at the next rebuild.
				_IsSelected = IsSelected;
			}

			if (FallbackTextProperty.MatchesProperty(e.Property) || BlocksProperty.MatchesProperty(e.Property))
			{
				_RebuildPending = true;
			}
		}



		/// <summary>
		/// Style fields override the control's font settings one by one, and a style Font replaces
		/// the whole typeface. An explicit TextDecorations collection takes precedence over the
		/// strikethrough and underline flags.
		/// </summary>
		FormattedText CreateFormattedText(string text, Brush foreground, ColoredTextBlockStyles.Style style)
		{
			var typeface = style.Font ?? new Typeface(FontFamily, style.FontStyle ?? FontStyle, style.FontWeight ?? FontWeight, FontStretch);


			var formatted = new FormattedText(text ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, style.FontSize ?? FontSize, foreground);
			var decoration = TextDecorations;
			if (decoration != null)
				formatted.SetTextDecorations(decoration);
			else
			{
				if (IsStrikethrough)
					formatted.SetTextDecorations(System.Windows.TextDecorations.Strikethrough);
				if (style.IsUnderlined)
					formatted.SetTextDecorations(IsStrikethrough ? new TextDecorationCollection(System.Windows.TextDecorations.Strikethrough.Concat(System.Windows.TextDecorations.Underline)) : System.Windows.TextDecorations.Underline);
			}
			return formatted;
		}

		/// <summary>
		/// Builds one run by first resolving brushes (explicit, else the theme), then styles
		/// (explicit, else the theme), then the brush pair for the current selection state and type
		/// index.
		/// </summary>
		PlacedText CreatePlacedText(Type enumType, Type styleEnumType, string text, int type, int style, double x)
		{
			var brushes = _FixedBrushes;
			if (!brushes.IsValid)
			{
				// The theme lookup is cached for the last enum type seen, so repeated runs of the
				// same collection skip the service.
				if (_LastKnownType == enumType)
					brushes = _LastKnownImplicitBrushes;
				else
				{
					// The service is located once and kept. If it is not found, it stays null and
					// the lookup is tried again on a later call.
					if (_Service == null)
						_Service = PortableGUIService.LocateOnce(this, false);
					// With no service or no match, the default result makes every brush fall
					// through to the control's Foreground and Background.
					brushes = _Service?.ThemingEngine.TryLookupBrushesForEnum(enumType) ?? default(EnumBrushLookupResult);
					_LastKnownImplicitBrushes = brushes;
					_LastKnownType = enumType;
				}
			}

			var styles = _ExplicitStyles;
			if (styles == null && styleEnumType != null)
			{
				if (_LastKnownStyleType == styleEnumType)
					styles = _LastKnownImplicitStyles;
				else
				{
					if (_Service == null)
						_Service = PortableGUIService.LocateOnce(this, false);
					styles = _Service?.ThemingEngine.TryLookupStylesForEnum(styleEnumType);
					_LastKnownImplicitStyles = styles;
					_LastKnownStyleType = styleEnumType;
				}
			}

			ColoredTextBlockBrushes.BrushPair pair;
			// Selection colors take precedence over per-type ones, and the SelectionForeground and
			// SelectionBackground properties take precedence over the collection's SelectedColors.
			if (_IsSelected)
				pair = new ColoredTextBlockBrushes.BrushPair(SelectionForeground ?? brushes.Brushes?.SelectedColors.Foreground, SelectionBackground ?? brushes.Brushes?.SelectedColors.Background);
			else if (brushes.Brushes != null)
				pair = brushes.Brushes.BrushesByType.TryGet(type);
			else if (brushes.SimpleBrushes != null)
				pair = new ColoredTextBlockBrushes.BrushPair(brushes.SimpleBrushes?.GetBrushByIndex(type), null);
			else
				pair = default(ColoredTextBlockBrushes.BrushPair);

			// A missing style gives default(Style), which leaves every font setting to the
			// control's own.
			ColoredTextBlockStyles.Style? styleEntry = styles?.Styles?.TryGet(style);
			// Null brushes in the pair fall back to the control's Foreground and Background.
			return new PlacedText(CreateFormattedText(text, pair.Foreground ?? Foreground, styleEntry.GetValueOrDefault()), pair.Background ?? Background, x, pair.Transparency, text);
		}

		/// <summary>
		/// These are the explicitly set brushes, copied in by OnPropertyChanged.
		/// </summary>
		EnumBrushLookupResult _FixedBrushes;
		/// <summary>
		/// This caches the theme lookup result for _LastKnownType.
		/// </summary>
		EnumBrushLookupResult _LastKnownImplicitBrushes;
		Type _LastKnownType;
		ColoredTextBlockStyles _LastKnownImplicitStyles;
		Type _LastKnownStyleType;
		/// <summary>
		/// These are styles set through the Styles property. When null, theme styles for the style
		/// enum are used.
		/// </summary>
		ColoredTextBlockStyles _ExplicitStyles;
		bool _IsSelected;

		#region Service properties
		PortableGUIService _Service;
		#endregion
	}
}
