using System;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// A document that a memory view shows as rows laid out from a first row.
	/// </summary>
	public interface IViewDocument
	{
		event EventHandler<FormattedRowContentsChangedEventArgs> ContentsChanged;

		ILayoutPass GetRow(LayoutRowRequest rq);

		/// <summary>
		/// The number of rows that the scroll bar stands for.
		/// </summary>
		double GetLineCountForScrollbarModel(MemoryLayoutParameters parameters);

		/// <summary>
		/// Writes a word typed into the view (as hex digits, or as a character).
		/// </summary>
		void CommitEdit(ILayoutPass start, int offsetInWords, string newText, bool isHex);
	}
}
