/*
 * Opens a detail viewer for a debugger value in a popup as soon as it is constructed, sitting just
 * above the anchor element. The constructor sets placement, wraps the viewer in a border, sizes
 * the popup, themes the border when a service is found, registers with the editor, then opens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

namespace GardaTec.Debugging.Watch
{
	public class StandaloneDebuggerValuePreviewPopup : Popup
	{
		public StandaloneDebuggerValuePreviewPopup(FrameworkElement anchor, DebuggerValueNode node, Dravidor.GUI.Portable.AdvancedEditor.IDebuggerTipPopupHost editor, ExpressionContext context)
		{
			this.PlacementTarget = anchor;
			this.Placement = PlacementMode.Custom;
			// Right edges line up and the popup's bottom meets the anchor's top: a 200-wide popup
			// on a 300-wide anchor lands at x = 100, y = -height.
			this.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => new[] { new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, -popupSize.Height), PopupPrimaryAxis.Vertical) };
			// A click outside the popup closes it.
			this.StaysOpen = false;

			var viewer = new DebugExpressionDetailViewer(node, context);
			FloatingDebugExpressionBorder border = new FloatingDebugExpressionBorder { Content = viewer };
			DebuggerValuePreviewPopup.ApplyDetailPopupSize(this, context.CompactTheme);
			var service = Dravidor.GUI.Portable.Services.PortableGUIService.LocateOnce(anchor, false);
			// With no service found, the border is shown unthemed.
			if (service != null)
				service.ThemingEngine.ThemeControl(border);
			editor.AttachPopup(this);
			this.Child = border;
			this.IsOpen = true;
		}
	}
}
