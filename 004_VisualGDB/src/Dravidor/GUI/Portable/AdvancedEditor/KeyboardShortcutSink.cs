using System;
using System.Collections.Generic;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The keyboard shortcuts of an editor and their actions.
	/// </summary>
	public class KeyboardShortcutSink
	{
		readonly Dictionary<KeyShortcut, Action> _Shortcuts = new Dictionary<KeyShortcut, Action>();

		public KeyboardShortcutSink(IEnumerable<KeyValuePair<KeyShortcut, Action>> shortcuts)
		{
			foreach (var kv in shortcuts)
				_Shortcuts[kv.Key] = kv.Value;
		}

		/// <summary>
		/// Runs the action of the shortcut; false when the key is no shortcut of this sink.
		/// </summary>
		public bool TryProcessShortcut(KeyShortcut shortcut)
		{
			if (!_Shortcuts.TryGetValue(shortcut, out var action))
				return false;
			action();
			return true;
		}
	}
}
