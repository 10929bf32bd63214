using System;
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Terminal
{
	/// <summary>
	/// The control that shows a terminal view: its visible size in character cells, the documents
	/// that hold the view's text, the caret, the bell and the mouse.
	/// </summary>
	public interface ITerminalHost
	{
		/// <summary>
		/// What the control must redo after the view changed.
		/// </summary>
		[Flags]
		enum UpdateFlags
		{
			None = 0,
			Invalidate = 1,
			Recalculate = 2,
			Reset = 4,
		}

		int VisibleLines { get; }
		int VisibleColumns { get; }

		/// <summary>
		/// The first document line shown at the top of the control.
		/// </summary>
		int LineOffset { get; set; }

		bool HideCursor { set; }

		/// <summary>
		/// False while nothing draws the cell attributes, so the view need not keep them.
		/// </summary>
		bool NeedsLineAttributes { get; }

		IEditableDocument2 CreateEmptyDocument(TerminalDocument lineAttributes);
		void Update(UpdateFlags flags);
		void RequestForcibleCursorUpdating();
		void ClearSelection(bool wholeInput);
		void OnLineLengthIncreased(int line);
		void MoveCaret(SourceCoordinates position);
		void Beep();
		IDisposable BeginTrackingMouse();
	}
}
