using System;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	/// <summary>
	/// The items of a multiple selection, with the anchor that range selections start from.
	/// </summary>
	public interface ITrackedVirtualItemSet : IDisposable
	{
		object[] AllItems { get; }

		/// <summary>
		/// Adds the item if absent, removes it otherwise; true when it was added.
		/// </summary>
		bool ToggleItem(ITemporaryVirtualItemWalker item, bool updateStart);

		void AddRange(ITemporaryVirtualItemWalker end, Predicate<object> isItemSelectable, bool updateStart);

		bool ContainsItem(ITemporaryVirtualItemWalker item);

		/// <summary>
		/// Leaves only the item at the anchor selected.
		/// </summary>
		void ResetToStartOnly();
	}
}
