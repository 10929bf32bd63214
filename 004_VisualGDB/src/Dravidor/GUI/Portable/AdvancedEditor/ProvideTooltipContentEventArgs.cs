using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Asks an editor bar for the tooltip of the line under the pointer; Content stays null when
	/// it has none.
	/// </summary>
	public class ProvideTooltipContentEventArgs : EventArgs
	{
		public object Content { get; set; }
	}
}
