using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// An element source's part in one layout pass; disposed when the pass ends.
	/// </summary>
	public interface IScheduledEditorElementSource : IDisposable
	{
		/// <summary>
		/// The stage of line layout at which the source adds its presenters.
		/// </summary>
		AdvancedEditorLayoutPass Pass { get; }

		/// <summary>
		/// Returns the presenter for the line (the existing one to keep it), or null for none.
		/// </summary>
		ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter);
	}
}
