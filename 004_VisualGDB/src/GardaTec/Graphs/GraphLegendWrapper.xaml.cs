/*
 * Hosts a graph legend element in a box that the user can drag within the presenter's graph area,
 * collapse, or use to ask for a new graph. A drag reads the presenter's padding, size and current
 * LegendPosition, moves and clamps the legend inside the padded area, and writes the position back
 * to the presenter, measured from whichever edge is nearer. The nested model holds the collapsed
 * flag and the glyph derived from it. Mouse down and move events are marked handled so they stop
 * at the legend.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.Basic;

namespace GardaTec.Graphs
{
	/// <summary>
	/// Interaction logic for GraphLegendWrapper.xaml
	/// </summary>
	public partial class GraphLegendWrapper : UserControl
	{
		/// <summary>
		/// Supplies the graph area padding, size and legend position used while dragging, and
		/// receives legend button clicks.
		/// </summary>
		private readonly GraphDocumentPresenter _Presenter;

		public GraphLegendWrapper(FrameworkElement legend, GraphDocumentPresenter presenter)
		{
			_Presenter = presenter;
			// Set before InitializeComponent so the value is already in place while the markup is
			// loaded; the property raises no change notification.
			Legend = legend;
			InitializeComponent();
		}

		public FrameworkElement Legend { get; }

		public static readonly StyledProperty<Brush> HeaderBrushProperty = PortablePropertyFactory<Brush>.Register<GraphLegendWrapper>(nameof(HeaderBrush), null, PortablePropertyFlags.None);

		public Brush HeaderBrush { get => HeaderBrushProperty.GetValue(this); set => HeaderBrushProperty.SetValue(this, value); }

		public ModelImpl Model { get; } = new ModelImpl();

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			// Marking the event handled keeps the bubbling mouse-down from reaching ordinary
			// handlers on parent elements.
			e.Handled = true;
		}

		internal void ApplyTheme(GraphPresenterTheme theme)
		{
			Background = theme.LegendBackground;
			Foreground = theme.Foreground;
			HeaderBrush = theme.LegendHeader;
			BorderBrush = theme.LegendBorder;
			BorderThickness = new Thickness(1);
		}

		public class ModelImpl : ObservableBase
		{
			/// <summary>
			/// Right triangle while collapsed, down triangle while expanded.
			/// </summary>
			public ComputedGlyphType HideGlyph => IsCollapsed ? ComputedGlyphType.RightTriangle : ComputedGlyphType.DownTriangle;

			private bool _IsCollapsed;

			public bool IsCollapsed
			{
				get => _IsCollapsed;
				set
				{
					_IsCollapsed = value;
					OnPropertyChanged(nameof(IsCollapsed));
					// HideGlyph is computed from IsCollapsed, so it needs its own notification or
					// a bound glyph would not refresh; both notifications fire on every set, even
					// when the value is unchanged.
					OnPropertyChanged(nameof(HideGlyph));
				}
			}

			internal void ToggleCollapsed() => IsCollapsed = !IsCollapsed;
		}

		/// <summary>
		/// LegendPosition keeps non-negative coordinates as offsets from the left/top edge and
		/// negative ones as offsets from the right/bottom edge to the legend's far side; e.g. with
		/// Left=50, Right=450, width 100 and X=-20, currentX is 450-20-100=330.
		/// </summary>
		private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			var padding = _Presenter.ComputedGraphAreaPadding;
			var sz = DesiredSize;
			var actualWidth = _Presenter.GetActualWidth();
			var actualHeight = _Presenter.GetActualHeight();
			// Math.Max keeps the area size at zero or above when the padding exceeds the
			// presenter's size.
			var totalGraphArea = new Rect(padding.Left, padding.Top, Math.Max(0, actualWidth - padding.Left - padding.Right), Math.Max(0, actualHeight - padding.Top - padding.Bottom));
			var currentPosition = _Presenter.LegendPosition;
			double currentX = currentPosition.X >= 0 ? totalGraphArea.Left + currentPosition.X : totalGraphArea.Right + currentPosition.X - sz.Width;
			double currentY = currentPosition.Y >= 0 ? totalGraphArea.Top + currentPosition.Y : totalGraphArea.Bottom + currentPosition.Y - sz.Height;

			var delta = new Vector(e.HorizontalChange, e.VerticalChange);

			//don't allow the legend to move outside the graph presenter
			double newX = Math.Max(totalGraphArea.Left, Math.Min(totalGraphArea.Right - sz.Width, currentX + delta.X));
			// When the legend is larger than the area, the upper bound falls below the lower one
			// and Math.Max pins the legend to the top, as it does to the left on the line above.
			double newY = Math.Max(totalGraphArea.Top, Math.Min(totalGraphArea.Bottom - sz.Height, currentY + delta.Y));

			//define negative coordinates if the value is closer to the right/bottom edge
			double distanceToLeft = newX - totalGraphArea.Left, distanceToRight = totalGraphArea.Right - (newX + sz.Width);
			double distanceToTop = newY - totalGraphArea.Top, distanceToBottom = totalGraphArea.Bottom - (newY + sz.Height);

			// Continuing the example, a drag of +100 clamps to 350, giving distanceToLeft 300 and
			// distanceToRight 0; Math.Min yields -0.001 rather than 0, so a legend flush with the
			// right edge stays anchored to the right instead of being read as a left offset.
			double finalX = distanceToLeft <= distanceToRight ? distanceToLeft : Math.Min(-1e-3, -distanceToRight);
			double finalY = distanceToTop <= distanceToBottom ? distanceToTop : Math.Min(-1e-3, -distanceToBottom);

			_Presenter.LegendPosition = new Point(finalX, finalY);
		}

		private void ToggleCollapsed_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.ToggleCollapsed();
			}
			catch
			{
			}
		}

		private void AddGraph_Click(object sender, RoutedEventArgs e)
		{
			// The presenter decides what adding a graph means; the legend only reports the button.
			_Presenter.OnLegendButtonClicked(GraphLegendButtonType.AddGraph);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			e.Handled = true;
		}
	}
}
