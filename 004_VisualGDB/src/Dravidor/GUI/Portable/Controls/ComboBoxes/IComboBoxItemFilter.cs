using System;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
	/// <summary>
	/// Decides which items an AdvancedComboBox shows in its drop-down.
	/// </summary>
	public interface IComboBoxItemFilter
	{
		/// <summary>
		/// True when the filter lets every item through, so the combo box can show its source
		/// unfiltered.
		/// </summary>
		bool MatchesAll { get; }

		bool MatchesItem(object item);

		/// <summary>
		/// Called when the drop-down opens.
		/// </summary>
		void Reset();

		/// <summary>
		/// Raised when the filter changed and the items must be filtered again.
		/// </summary>
		event EventHandler RefilteringRequested;
	}
}
