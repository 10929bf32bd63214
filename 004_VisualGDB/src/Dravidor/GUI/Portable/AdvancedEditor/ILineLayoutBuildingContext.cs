using System.Windows;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The layout of one line as element sources see it while they add their presenters: the
	/// layers to put them on and the areas the line's text takes.
	/// </summary>
	public interface ILineLayoutBuildingContext
	{
		IInstructionNode Line { get; }

		ThreadPriority ViewMode { get; }

		ILineRelatedElementDestination InteractiveControlsLayer { get; }
		ILineRelatedElementDestination BelowSelectionHighlightLayer { get; }
		ILineRelatedElementDestination DebuggerHighlightsLayer { get; }
		ILineRelatedElementDestination SelectionHighlightLayer { get; }
		ILineRelatedElementDestination StaticOverlayLayer { get; }

		/// <summary>
		/// Valid once the inline elements have been positioned.
		/// </summary>
		Rect InlineAreaRelativeToLine { get; }
		Rect EntireAreaRelativeToLine { get; }
		Rect NonWhitespaceTextAreaRelativeToLine { get; }
		SubLinesSummary SubLines { get; }

		ILayoutRebuildingRequestor Rebuilder { get; }

		bool IsOutOfActiveArea(double x);

		/// <summary>
		/// Where a position (an element of the line and an offset in it) is drawn in the line. Valid
		/// once the inline elements have been positioned.
		/// </summary>
		InLinePosition StructuredPositionToPixels(LineElement fragment, int columnOffset);
	}
}
