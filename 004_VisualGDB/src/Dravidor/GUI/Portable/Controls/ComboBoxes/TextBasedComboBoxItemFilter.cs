/*
 * Filters items by a case-insensitive substring of each item's ToString(). Every Text assignment,
 * even with an unchanged value, raises PropertyChanged and RefilteringRequested. Reset sets Text
 * to null, which makes MatchesAll true.
 */
using System;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
	public class TextBasedComboBoxItemFilter : ObservableBase, IComboBoxItemFilter
	{
		private string _Text;
		public string Text
		{
			get => _Text;
			set
			{
				_Text = value;
				OnPropertyChanged(nameof(Text));
				RefilteringRequested?.Invoke(this, EventArgs.Empty);
			}
		}

		public bool MatchesItem(object item)
		{
			var t = Text;
			if (string.IsNullOrEmpty(t))
				return true;
			if (item == null)
				return false;
			// A null ToString() gives a null int?, and null >= 0 is false, so such items don't
			// match.
			return item.ToString()?.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0;

		}

		public void Reset()
		{
			Text = null;
		}

		public bool MatchesAll => string.IsNullOrEmpty(Text);

		public event EventHandler RefilteringRequested;
	}

}
