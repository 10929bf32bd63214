using System;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// The rows of a row document changed: their contents only, or (RowsChanged) the rows
	/// themselves, so that the view lays them out again.
	/// </summary>
	public class FormattedRowContentsChangedEventArgs : EventArgs
	{
		public readonly bool RowsChanged;

		public FormattedRowContentsChangedEventArgs(bool rowsChanged)
		{
			RowsChanged = rowsChanged;
		}
	}
}
