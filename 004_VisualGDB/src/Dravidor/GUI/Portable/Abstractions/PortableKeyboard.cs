/*
 * Converts WPF keys and modifier state into the portable key types. Key codes keep the numeric
 * value of the WPF Key. Modifiers come from the keyboard state at call time, not from data stored
 * in an event.
 */
using Dravidor.ObjectSystem.Keyboard;
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
	public static class PortableKeyboard
	{
		public static PortableKeyCode TranslateKeyCode(Key key)
		{
			// A plain numeric cast, so each portable code has the same number as the Key it came
			// from.
			return (PortableKeyCode)key;
		}

		public static PortableKeyModifiers GetKeyModifiers(KeyEventArgs e)
		{
			return GetCurrentKeyModifiers();
		}

		public static PortableKeyModifiers GetCurrentKeyModifiers()
		{
			PortableKeyModifiers modifiers = PortableKeyModifiers.None;
			// A modifier counts when either its left or its right key is down.
			if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift))
				modifiers |= PortableKeyModifiers.Shift;

			if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightAlt))
				modifiers |= PortableKeyModifiers.Alt;

			if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightCtrl))
				modifiers |= PortableKeyModifiers.Control;

			return modifiers;
		}

		public static KeyHandledEventArgs.KeyDownEventArgs TranslateKeyEvent(this KeyEventArgs e)
		{
			var k = e.Key;

			var mod = GetKeyModifiers(e);

			// While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
			// Swapping them makes Alt+F arrive as F with Alt.
			if (k == Key.System)
				k = e.SystemKey;

			return new KeyHandledEventArgs.KeyDownEventArgs(TranslateKeyCode(k), mod);
		}

		public static KeyShortcut? Translate_WM_KEYDOWN(int wParam, int lParam)
		{
			var mod = GetCurrentKeyModifiers();
			// wParam is read as a virtual-key code, and 0x1b maps to Escape.
			if (wParam == 0x1b)
				return new KeyShortcut(mod, PortableKeyCode.Escape);
			// Letter key codes equal the uppercase ASCII codes, and portable letter codes follow A
			// in order. Example: 'C' gives A + 2. Any other key gives null.
			if (wParam >= 'A' && wParam <= 'Z')
				return new KeyShortcut(mod, PortableKeyCode.A + (wParam - 'A'));
			return null;
		}
	}
}
