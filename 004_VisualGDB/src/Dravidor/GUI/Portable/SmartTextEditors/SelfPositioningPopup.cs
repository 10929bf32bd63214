using System;
using System.Windows;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Tools;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	/// <summary>
	/// Completion popup that opens above or below its target, aligned to the anchor character.
	/// </summary>
	public class SelfPositioningPopup : System.Windows.Controls.Primitives.Popup
	{
		public readonly BasicCompletionPopup Content;
		public SelfPositioningPopup(BasicCompletionPopup content, System.Windows.UIElement placementTarget, System.Windows.VerticalAlignment popupAlignment)
		{
			this.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
			this.PlacementTarget = placementTarget;
			this.CustomPopupPlacementCallback += CompletionPopup_PlacementCallback;
			this.Child = Content = content;
			content.Popup = this;
			this._PopupAlignment = popupAlignment;
		}
		readonly System.Windows.VerticalAlignment _PopupAlignment;

		public void Show(System.Windows.VerticalAlignment alignment, System.Windows.Point point = default(System.Windows.Point))
		{
			// Opening an open popup again is ignored, so MaxHeight is computed once per opening.
			if (this.IsOpen)
				return;

			try
			{
				if (alignment == System.Windows.VerticalAlignment.Top)
				{
					// MaxHeight is the room above the target, at least 200: target at screen Y
					// 350, screen top 0 gives 350; at Y 120 gives 200.
					var top = PlacementTarget.PointToScreen(point);
					// these can return double.infinity when the popup is offscreen
					var screen = ScreenTools.GetScreenRectFromContainingWindow(PlacementTarget);
					if (screen != null)
						MaxHeight = Math.Max(200, (int)top.Y - screen.Value.Top);	// otherwise you end up with a huge popup below the bottom.
				}
				else
				{
					// The target height is scaled by the vertical device transform, 1 when the
					// popup has no presentation source.
					var height = (PlacementTarget as FrameworkElement).GetActualHeight()* (PresentationSource.FromVisual(this)?.CompositionTarget.TransformToDevice.M22 ?? 1);
					var bottom2 = PlacementTarget.PointToScreen(new System.Windows.Point(0, height));
					var screen = ScreenTools.GetScreenRectFromContainingWindow(PlacementTarget);
					if (screen != null)
						MaxHeight = Math.Max(200, screen.Value.Bottom - (int)bottom2.Y);	// otherwise you end up with a huge popup below the bottom.
				}
			}
			catch
			{
				// Any failure while measuring falls back to 200.
				MaxHeight = 200;
			}
			this.IsOpen = true;
		}

		public System.Windows.Controls.Primitives.CustomPopupPlacement[] CompletionPopup_PlacementCallback(System.Windows.Size popupSize, System.Windows.Size targetSize, System.Windows.Point offset)
		{
			var te = PlacementTarget as System.Windows.FrameworkElement;
			if (te == null)
				return null;
			double x = 0;
			// x follows the anchor character's left edge; an index equal to the text length is
			// allowed, and a null Text leaves x at 0.
			if (te is SmartTextBox stb && stb.AnchorCursorPosition >= 0 && stb.AnchorCursorPosition <= stb.Text?.Length)
			{
				var bounds = stb.GetRectFromCharacterIndex(stb.AnchorCursorPosition);
				x = bounds.Left;
			}

			var dpi = PresentationSource.FromVisual(te)?.CompositionTarget.TransformToDevice.M22 ?? 1;
			var pPreferred = new System.Windows.Controls.Primitives.CustomPopupPlacement(new System.Windows.Point(x, -popupSize.Height), System.Windows.Controls.Primitives.PopupPrimaryAxis.Vertical);
			var pAlternative = new System.Windows.Controls.Primitives.CustomPopupPlacement(new System.Windows.Point(x, te.ActualHeight * dpi), System.Windows.Controls.Primitives.PopupPrimaryAxis.Vertical);

			// WPF tries the placements in order, so the constructor alignment picks the preferred
			// side; the alignment passed to Show only affects MaxHeight.
			return _PopupAlignment == System.Windows.VerticalAlignment.Top ? new[] { pPreferred, pAlternative } : new[] { pAlternative, pPreferred };
		}
	}
}
