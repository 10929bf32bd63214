using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public class PortableTextChangedEventArgs : EventArgs
	{
		public readonly TextBox AssociatedTextBox;
		private readonly string _FinalText;
		public readonly char SingleChar;

		private readonly PortableTextChange[] _Changes;

		/// <summary>
		/// True only for a single change that adds more than one character at offset 0.
		/// </summary>
		public bool IsInsertionAtStartOfString => (_Changes?.Length == 1 && _Changes[0].AddedLength > 1 && _Changes[0].Offset == 0);

		public PortableTextChangedEventArgs(TextBox textBox, IEnumerable<PortableTextChange> changes)
		{
			PortableTextChange[] temp;
			if (changes != null)
				temp = changes.ToArray();
			else
				temp = null;

			AssociatedTextBox = textBox;

			var fixedText = textBox.Text;
			if (temp != null && temp.Length == 1 && fixedText != null)
			{
				// SingleChar is set only for a single change that adds one character. It is read
				// back from the final text and stays '\0' otherwise, or when the offset lies
				// outside that text.
				if (temp[0].AddedLength == 1 && temp[0].Offset >= 0 && temp[0].Offset < fixedText.Length)
					SingleChar = fixedText[temp[0].Offset];
			}

			_FinalText = fixedText;
			_Changes = changes?.ToArray();
		}

		public override string ToString()
		{
			return $"{_FinalText} ({_Changes?.Length} changes)";
		}

		/// <summary>
		/// Maps a position in the text before the edit to the matching position after it. Changes
		/// are applied in order, so each offset is compared with the index as already shifted by
		/// the earlier ones. Example: a change at offset 5 removing 2 and adding 4 moves index 10
		/// to 12 and leaves 3 unchanged. Returns false when the index falls inside removed text (6
		/// here); by then the index may already have been shifted by earlier changes.
		/// </summary>
		public bool UpdateIndex(ref int index, bool isEndOfRange)
		{
			if (_Changes == null)
				return false;

			foreach (var change in _Changes)
			{
				if (index < change.Offset)
					continue;
				// A range start sitting exactly where removed text ends (7 here) is not shifted by
				// this change; only a range end moves with it.
				if (index == (change.Offset + change.RemovedLength) && !isEndOfRange)
					continue;
				if (index < change.Offset + change.RemovedLength)
					return false;
				index += change.AddedLength - change.RemovedLength;
			}
			return true;
		}
	}
}
