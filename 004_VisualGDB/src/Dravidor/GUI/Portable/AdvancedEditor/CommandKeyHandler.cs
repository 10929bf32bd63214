/*
 * Turns one key press into one selection, editing or view command of the document and reports
 * whether it did. Alt or Meta are checked first, then Control chooses between clipboard and
 * document-wide keys and the plain caret and editing keys. Every command call passes null as its
 * first argument.
 */
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor;
using ZalmeZa.Editor.TextDocumentCommands;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Runs the keys every text editor knows (caret moves, deleting, clipboard, overwrite mode,
	/// indenting, scrolling with Ctrl+Up/Down) as commands of the document.
	/// </summary>
	public static class CommandKeyHandler
	{
		/// <summary>
		/// False when the key is not one of them; the caller then leaves it unhandled. Shift with a
		/// caret key extends the selection; Ctrl with Left/Right is not a canonical command.
		/// </summary>
		public static bool TryProcessAsCanonicalCommands(KeyHandledEventArgs.KeyDownEventArgs key, IEditableDocument target)
		{
			var modifiers = key.Modifiers;
			bool shift = (modifiers & PortableKeyModifiers.Shift) != 0;
			bool control = (modifiers & PortableKeyModifiers.Control) != 0;
			// Any Alt or Meta modifier rejects the key before Control or Shift are looked at, so
			// Ctrl+Alt+C is not a copy.
			if ((modifiers & (PortableKeyModifiers.Alt | PortableKeyModifiers.Meta)) != 0)
				return false;

			if (control)
			{
				// Control keys not listed here return false even with Shift, such as
				// Ctrl+Shift+Insert or Ctrl+Left. Ctrl+Shift+C still copies because C has no
				// guard.
				switch (key.Code)
				{
					case PortableKeyCode.C:
					case PortableKeyCode.Insert when !shift:
						target.Editing.CopyToClipboard(null, false);
						return true;
					// X and Shift+Delete make the same call with true as the second argument.
					case PortableKeyCode.X:
						target.Editing.CopyToClipboard(null, true);
						return true;
					case PortableKeyCode.V:
						target.Editing.PasteFromClipboard(null);
						return true;
					case PortableKeyCode.A:
						target.Editing.SelectAll(null);
						return true;
					case PortableKeyCode.Home:
						target.Selection.GoToRelativePosition(null, RelativePositionType.DocumentStart, shift);
						return true;
					case PortableKeyCode.End:
						target.Selection.GoToRelativePosition(null, RelativePositionType.DocumentEnd, shift);
						return true;
					// Ctrl+Up and Ctrl+Down scroll the view by one line rather than moving the
					// caret.
					case PortableKeyCode.Up:
						target.View.ScrollLines(null, -1);
						return true;
					case PortableKeyCode.Down:
						target.View.ScrollLines(null, 1);
						return true;
				}
				return false;
			}

			switch (key.Code)
			{
				case PortableKeyCode.Left:
					return Move(target, RelativePositionType.Left, shift);
				case PortableKeyCode.Right:
					return Move(target, RelativePositionType.Right, shift);
				case PortableKeyCode.Up:
					return Move(target, RelativePositionType.Up, shift);
				case PortableKeyCode.Down:
					return Move(target, RelativePositionType.Down, shift);
				case PortableKeyCode.PageUp:
					return Move(target, RelativePositionType.PageUp, shift);
				case PortableKeyCode.PageDown:
					return Move(target, RelativePositionType.PageDown, shift);
				case PortableKeyCode.Home:
					return Move(target, RelativePositionType.LineStart, shift);
				case PortableKeyCode.End:
					return Move(target, RelativePositionType.LineEnd, shift);
				// Shift+Backspace matches no case and falls through to return false.
				case PortableKeyCode.Back when !shift:
					target.Editing.DeleteText(null, true);
					return true;
				// Guarded cases are tried in order, so this must stay above the plain Delete case,
				// or Shift+Delete would delete instead of making the cut call.
				case PortableKeyCode.Delete when shift:
					target.Editing.CopyToClipboard(null, true);
					return true;
				case PortableKeyCode.Delete:
					target.Editing.DeleteText(null, false);
					return true;
				// The same ordering rule applies here: Shift+Insert pastes and plain Insert
				// toggles overwrite mode.
				case PortableKeyCode.Insert when shift:
					target.Editing.PasteFromClipboard(null);
					return true;
				case PortableKeyCode.Insert:
					target.Editing.ToggleOverwriteMode(null);
					return true;
				case PortableKeyCode.Tab:
					// Tab always counts as handled, and Shift is passed on to HandleTab.
					target.Editing.HandleTab(null, shift);
					return true;
			}
			return false;
		}

		/// <summary>
		/// Always returns true, so every caret key counts as handled whatever the move does.
		/// </summary>
		static bool Move(IEditableDocument target, RelativePositionType direction, bool extendSelection)
		{
			target.Selection.GoToRelativePosition(null, direction, extendSelection);
			return true;
		}
	}
}
