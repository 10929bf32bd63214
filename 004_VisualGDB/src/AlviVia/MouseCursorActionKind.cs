/*
 * Names the mouse actions a cursor position can adjust for.
 */
using System.Windows;

namespace AlviVia
{
	public enum MouseCursorActionKind
	{
		Click,
		BeginSelecting,
		SelectForward,
		SelectBackward,
		AfterEdit
	}
}
