/*
 * Extends ExpressionContext with the IDE GUI, a popups collection and writable live watch
 * preferences, all supplied to the constructor, while the debugger, settings and preferences go to
 * the base.
 */
using ZalmeZa.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
	public class DebuggerTipPopupContextWithGUI : ExpressionContext
	{
		/// <summary>
		/// These fields are readonly and set once in the constructor.
		/// </summary>
		public readonly IGenericIDEWithGUI GUI;
		public readonly PopupsCollection PopupsCollectionNode;
		public readonly IWritableValueSource<LiveWatchPreferences> LiveWatchPreferences;
		public DebuggerTipPopupContextWithGUI(DebugSessionModel debugger, IValueSource<DebuggerExpressionSettings> settings, IWritableValueSource<DebuggerExpressionPreferences> preferences, IGenericIDEWithGUI gui, PopupsCollection popupsCollectionNode, IWritableValueSource<LiveWatchPreferences> liveWatchPreferences) : base(debugger, settings, preferences)
		{
			this.GUI = gui;
			this.PopupsCollectionNode = popupsCollectionNode;
			this.LiveWatchPreferences = liveWatchPreferences;
		}
	}
}
