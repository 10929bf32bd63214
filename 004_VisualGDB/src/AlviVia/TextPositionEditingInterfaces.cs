/*
 * Declares the block editor's cursor model: positions move by kind, adjust for a mouse action and
 * compare with each other, while the caret manager parses line and column into positions, maps
 * them back to document coordinates, and handles double-click, copy and typing over a selection.
 */
using System.Windows;
using ZalmeZa.WPF.CommonControls;

namespace AlviVia
{
	public interface IAbstractCursorPosition
	{
		IAbstractCursorPosition Move(CursorMoveKind kind);
		IAbstractCursorPosition AdjustPositionFromMouseAction(MouseCursorActionKind kind);
		int CompareTo(IAbstractCursorPosition right);
	}

	public interface IBlockEditorCaretManager
	{
		void EnsureLocationVisible(IAbstractCursorPosition coord);
		IAbstractCursorPosition ParseCursorPosition(int line, int col);
		BlockDocument.Coordinates TranslateCursorPosition(IAbstractCursorPosition pos);
		AbstractCursorRange HandleDoubleClick(IAbstractCursorPosition coord);
		bool CopyToClipboard(BlockDocument doc, AbstractCursorRange range);
		bool InsertSpacesBetweenCopiedRuns { get; }
		bool TryHandleTextWithActiveSelection(AbstractCursorRange range, string text);
	}
}
