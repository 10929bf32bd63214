/*
 * Maps keys that type no character to xterm sequences without the leading ESC. Cursor keys change
 * prefix with cursor-keys application mode, editing and function keys always get one fixed
 * sequence, and keypad keys get a sequence only in keypad application mode; everything else
 * returns null and goes out as its character.
 */
using Dravidor.ObjectSystem.Keyboard;

namespace ZalmeZa.Terminal
{
	/// <summary>
	/// The xterm encoding of cursor, editing, function and keypad keys.
	/// </summary>
	public class KeyEncoder : IKeyEncoder
	{
		public string Encode(PortableKeyCode key, bool keypadApplicationMode, bool cursorKeysApplicationMode, bool extendedKey)
		{
			// With application mode Up becomes "OA", otherwise "[A".
			string cursorPrefix = cursorKeysApplicationMode ? "O" : "[";
			switch (key)
			{
				case PortableKeyCode.Up: return cursorPrefix + "A";
				case PortableKeyCode.Down: return cursorPrefix + "B";
				case PortableKeyCode.Right: return cursorPrefix + "C";
				case PortableKeyCode.Left: return cursorPrefix + "D";
				case PortableKeyCode.Home: return cursorPrefix + "H";
				case PortableKeyCode.End: return cursorPrefix + "F";
				case PortableKeyCode.Insert: return "[2~";
				case PortableKeyCode.Delete: return "[3~";
				case PortableKeyCode.PageUp: return "[5~";
				case PortableKeyCode.PageDown: return "[6~";
				case PortableKeyCode.F1: return "OP";
				case PortableKeyCode.F2: return "OQ";
				case PortableKeyCode.F3: return "OR";
				case PortableKeyCode.F4: return "OS";
				case PortableKeyCode.F5: return "[15~";
				case PortableKeyCode.F6: return "[17~";
				case PortableKeyCode.F7: return "[18~";
				case PortableKeyCode.F8: return "[19~";
				case PortableKeyCode.F9: return "[20~";
				case PortableKeyCode.F10: return "[21~";
				case PortableKeyCode.F11: return "[23~";
				case PortableKeyCode.F12: return "[24~";
			}

			// Outside keypad application mode the keypad keys send their digits and operators as
			// plain characters.
			if (!keypadApplicationMode)
				return null;
			// Digits count up from 'p': NumPad3 gives 'p' + 3 = 's', so "Os".
			if (key >= PortableKeyCode.NumPad0 && key <= PortableKeyCode.NumPad9)
				return "O" + (char)('p' + (key - PortableKeyCode.NumPad0));
			switch (key)
			{
				case PortableKeyCode.Multiply: return "Oj";
				case PortableKeyCode.Add: return "Ok";
				case PortableKeyCode.Separator: return "Ol";
				case PortableKeyCode.Subtract: return "Om";
				case PortableKeyCode.Decimal: return "On";
				case PortableKeyCode.Divide: return "Oo";
				// Only the keypad's Enter (extendedKey) gets "OM"; the main Enter returns null.
				case PortableKeyCode.Enter: return extendedKey ? "OM" : null;
			}
			return null;
		}
	}
}
