/*
 * Carries which legend header button was clicked, when GraphDocumentPresenter raises
 * LegendButtonClicked for its owner.
 */
using System;

namespace GardaTec.Graphs
{
	public class LegendButtonClickedEventArgs : EventArgs
	{
		public readonly GraphLegendButtonType ButtonType;

		public LegendButtonClickedEventArgs(GraphLegendButtonType buttonType)
		{
			ButtonType = buttonType;
		}
	}
}
