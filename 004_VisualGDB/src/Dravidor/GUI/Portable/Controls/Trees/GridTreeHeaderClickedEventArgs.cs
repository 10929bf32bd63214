using System;
using Dravidor.GUI.Portable.Controls.HyperGrid;

namespace Dravidor.GUI.Portable.Controls.Trees
{
	/// <summary>
	/// A click on a column header of a tree grid: the header's text, the path of the property that
	/// the column's cells show (null for a column without a binding) and the column's sort key.
	/// </summary>
	public class GridTreeHeaderClickedEventArgs : EventArgs
	{
		public readonly string HeaderText;
		public readonly string BindingExpression;
		public readonly CommonColumnSortKey CommonSortKey;

		public GridTreeHeaderClickedEventArgs(string headerText, string bindingExpression, CommonColumnSortKey commonSortKey)
		{
			HeaderText = headerText;
			BindingExpression = bindingExpression;
			CommonSortKey = commonSortKey;
		}
	}
}
