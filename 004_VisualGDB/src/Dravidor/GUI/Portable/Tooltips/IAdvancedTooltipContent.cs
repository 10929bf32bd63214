using System;

namespace Dravidor.GUI.Portable.Tooltips
{
	/// <summary>
	/// The content of an interactive tooltip: it raises CloseRequested when it is done (a link in
	/// it was followed), and the tooltip closes.
	/// </summary>
	public interface IAdvancedTooltipContent
	{
		event EventHandler CloseRequested;
	}
}
