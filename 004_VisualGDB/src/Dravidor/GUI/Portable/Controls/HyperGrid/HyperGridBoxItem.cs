using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	/// <summary>
	/// The container of one presented row of a HyperListBox. The box reuses it for the same data
	/// item over layout passes and tells it where it stands (ActiveIterator, PresentedIndex, row
	/// height, bounds, cropping); the container shows the item through the box's template (or the
	/// box's own content presenter), draws the selection and reports clicks, keys and typed text
	/// back to the box.
	/// </summary>
	public class HyperGridBoxItem : ContentControl
	{
		readonly HyperListBox _Box;
		readonly HyperListBox.IItemContentPresenter _ContentPresenter;
		bool _IsSelected, _FrameOnlySelection;

		public object Item { get; }
		public ITemporaryVirtualItemWalker ActiveIterator { get; set; }
		public int PresentedIndex { get; set; }
		public double AssignedRowHeight { get; set; }
		public Rect AssignedBounds { get; set; }
		/// <summary>
		/// The row ends below the visible area.
		/// </summary>
		public bool IsCropped { get; set; }

		public bool IsSelectable => _Box.ComputeIsItemSelectable(Item);

		public bool IsSelected
		{
			get => _IsSelected;
			set
			{
				if (_IsSelected == value)
					return;
				_IsSelected = value;
				InvalidateVisual();
			}
		}

		/// <summary>
		/// A selected row is framed instead of filled.
		/// </summary>
		public bool FrameOnlySelection
		{
			get => _FrameOnlySelection;
			set
			{
				if (_FrameOnlySelection == value)
					return;
				_FrameOnlySelection = value;
				InvalidateVisual();
			}
		}

		static HyperGridBoxItem()
		{
			// Padding is applied around the content, so the row template is set here.
			var border = new FrameworkElementFactory(typeof(Border));
			border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
			var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
			border.AppendChild(presenter);
			TemplateProperty.OverrideMetadata(typeof(HyperGridBoxItem), new FrameworkPropertyMetadata(new ControlTemplate(typeof(HyperGridBoxItem)) { VisualTree = border }));
			FocusableProperty.OverrideMetadata(typeof(HyperGridBoxItem), new FrameworkPropertyMetadata(true));
		}

		public HyperGridBoxItem(HyperListBox box, DataTemplate template, object item)
		{
			_Box = box;
			Item = item;
			DataContext = item;
			FocusVisualStyle = null;
			HorizontalContentAlignment = HorizontalAlignment.Stretch;
			_ContentPresenter = box.CreateItemContentPresenter(template, item);
			if (_ContentPresenter != null)
				Content = _ContentPresenter;
			else
			{
				ContentTemplate = template;
				Content = item;
			}

			if (box.ItemContainerStyle != null)
				Style = box.ItemContainerStyle;
			if (box.ItemMenu != null)
				ContextMenu = box.ItemMenu;
			if (box.OpacityBinding != null)
				SetBinding(OpacityProperty, box.OpacityBinding);
		}

		public void InvalidateIfNeeded() => _ContentPresenter?.InvalidateIfNeeded();

		/// <summary>
		/// Measures the row with unbounded size, so DesiredSize is the natural size of the item.
		/// </summary>
		public void MeasureForLayoutPass()
		{
			_ContentPresenter?.PrepareForMeasure();
			Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			var rect = new Rect(RenderSize);
			if (!_IsSelected)
			{
				// A transparent fill keeps the whole row hit-testable.
				drawingContext.DrawRectangle(Brushes.Transparent, null, rect);
				return;
			}

			var brush = _Box.IsKeyboardFocusWithin ? SystemColors.HighlightBrush : SystemColors.InactiveSelectionHighlightBrush;
			if (_FrameOnlySelection)
				drawingContext.DrawRectangle(Brushes.Transparent, new Pen(brush, 1), new Rect(0.5, 0.5, System.Math.Max(0, rect.Width - 1), System.Math.Max(0, rect.Height - 1)));
			else
				drawingContext.DrawRectangle(brush, null, rect);
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			// Right presses are taken by the box's own preview handler.
			if (e.ChangedButton == MouseButton.Left)
				_Box.OnItemClicked(this, e.GetPointerUpdateKind());
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.ChangedButton == MouseButton.Left)
				_Box.OnItemClicked(this, e.GetPointerUpdateKind());
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			_Box.RaisePreviewItemKeyDown(this, e);
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);
			if (!string.IsNullOrEmpty(e.Text))
				_Box.RaiseItemTextInput(this, e.Text);
		}
	}
}
