using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.IntelliSense
{
	/// <summary>
	/// The package's own completion list (the Advanced suggestion list GUI): the entries of a
	/// SuggestionSession filtered by the text typed since completion started, in a list that the
	/// editor's popup host shows; its Controller handles the editor's keys. The selected entry's
	/// description appears as a tooltip once the selection has rested for the tooltip delay.
	/// </summary>
	public class SmartSuggestionListPopup : Border
	{
		public readonly ListBox List = new ListBox { MinWidth = 200, MaxHeight = 300 };
		public readonly ToolTip DescriptionToolTip = new ToolTip { Placement = System.Windows.Controls.Primitives.PlacementMode.Right };

		public CompletionPresenter Controller { get; }

		/// <param name="delayedCallback">Runs an action once after the given milliseconds (PathUtilities2.DelayedCallbackTrigger); disposing the result cancels it</param>
		/// <param name="tooltipDelay">Milliseconds the selection rests before its description shows</param>
		public SmartSuggestionListPopup(SuggestionSession session, Func<int, Action, IDisposable> delayedCallback, int tooltipDelay)
		{
			BorderThickness = new Thickness(1);
			BorderBrush = SystemColors.ActiveBorderBrush;
			Child = List;
			DescriptionToolTip.PlacementTarget = List;
			Controller = new CompletionPresenter(this, session, delayedCallback, tooltipDelay);
		}
	}
}
