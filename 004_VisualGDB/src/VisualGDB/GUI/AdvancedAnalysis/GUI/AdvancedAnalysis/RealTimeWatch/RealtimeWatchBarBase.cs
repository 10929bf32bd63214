using System.Windows;
using System.Windows.Media;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	/// <summary>
	/// A bar that draws one data source (its DataContext) over the visible span.
	/// </summary>
	public abstract class RealtimeWatchBarBase : RealTimeScaledElementBase
	{
		public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(RealtimeWatchBarBase), new PropertyMetadata(Brushes.Transparent));

		public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }

		/// <summary>
		/// How near (in pixels) the mouse must come to an item to snap to it.
		/// </summary>
		public double SnapRadius { get; set; } = 10;

		protected RealtimeWatchBarBase()
		{
			DataContextChanged += (s, e) => InvalidateVisual();
		}
	}
}
