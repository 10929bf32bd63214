using Dravidor.ObjectSystem.Keyboard;

namespace ZalmeZa.Terminal
{
	/// <summary>
	/// Turns a key that types no character into what a terminal sends for it.
	/// </summary>
	public interface IKeyEncoder
	{
		/// <summary>
		/// The sequence without its leading ESC (e.g. "[A"), or null for a key that goes out as the
		/// character it types. extendedKey tells the keypad's Enter from the main one.
		/// </summary>
		string Encode(PortableKeyCode key, bool keypadApplicationMode, bool cursorKeysApplicationMode, bool extendedKey);
	}
}
