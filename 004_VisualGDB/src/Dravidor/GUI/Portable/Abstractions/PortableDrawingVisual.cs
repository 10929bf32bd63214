/*
 * A DrawingVisual whose content a subclass draws once, in Render, on the first change of its
 * visual parent. A subclass variant makes that content ignored by hit testing.
 */
using MeldeTia.Tools;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Abstractions
{
	public abstract class PortableDrawingVisual : DrawingVisual
	{
		/// <summary>
		/// Set before drawing so that later re-parenting, including removal, does not call Render
		/// again.
		/// </summary>
		private bool _IsRendered;
		public abstract void Render(DrawingContext context);
		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
			if (!_IsRendered)
			{
				_IsRendered = true;
				using (DrawingContext dc = this.RenderOpen())
					Render(dc);
			}
		}
	}

	/// <summary>
	/// Both hit-test overrides return null, so point and geometry hit tests never report this
	/// visual.
	/// </summary>
	public abstract class PortableDrawingVisualInvisibleToHitTest : PortableDrawingVisual
	{
		protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters hitTestParameters)
		{
			return null;
		}

		protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
		{
			return null;
		}
	}
}
