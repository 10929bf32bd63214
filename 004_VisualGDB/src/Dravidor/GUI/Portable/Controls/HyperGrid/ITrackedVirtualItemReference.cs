using System;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	/// <summary>
	/// A position that the source keeps up to date over changes until it is disposed.
	/// </summary>
	public interface ITrackedVirtualItemReference : IDisposable
	{
		/// <summary>
		/// Null when the tracked position no longer holds an item.
		/// </summary>
		ITemporaryVirtualItemWalker GetCurrentReference();
	}
}
